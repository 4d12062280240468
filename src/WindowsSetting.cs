/*
 * Holds the descriptive data for one Windows setting, including registry operations, native saved
 * values and choices, plus a reading type that records the state found for a setting. A setting's
 * shape comes from its arrays: a non-empty Choices list makes it a choice, otherwise its on/off
 * data makes it a switch.
 */
using System;
using System.Collections.Concurrent;
using System.Management;
using System.Security.Principal;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
public class WindowsSetting {
        public string Id = "";
        public string Name = "";
        public string Summary = "";
        public string Panel = "";
        public string Group = "";
        public string Risk = "";
        public string Source = "";
        public string Technical = "";
        public string Vendor = "";
        public string[] Aliases = new string[0];
        public string[] References = new string[0];
        public NativeSaved[] NativeOn = new NativeSaved[0];
        public NativeSaved[] NativeOff = new NativeSaved[0];
        public RegOp[] On = new RegOp[0];
        public RegOp[] Off = new RegOp[0];
        public bool DefaultOn = true;
        public RegOp[] WindowsDefault = new RegOp[0];
        public string WindowsDefaultSource = "";
        public string WindowsDefaultDescription = "";
        public string Recommended = "";
        public string ItemId = "";
        public SettingChoice[] Choices = new SettingChoice[0];
        public bool IsChoice { get { return Choices.Length > 0; } }
        /// <summary>
        /// A switch needs an empty Choices list and at least one On, Off or NativeOn entry or a
        /// non-empty ItemId. A setting with only NativeOff entries is neither a switch nor a
        /// choice.
        /// </summary>
        public bool IsSwitch { get { return Choices.Length == 0 && (On.Length > 0 || Off.Length > 0 || NativeOn.Length > 0 || ItemId.Length > 0); } }
        public bool Restart, Administrator, SignOut, ExplorerRestart;
        public int MinBuild;
        public bool? WindowsDefaultEnabled;
        public Func<string> Availability;
        public bool DesktopOnly, OwnerOn, OppositeIsWindowsDefault;
    }
    public class SettingReading {
        public bool On, Guessed;
        public string State = "";
        public int Choice = -1;
        public string Detail = "";

        /// <summary>
        /// Only an exact, case-sensitive match of State counts, so the empty default or any other
        /// text gives null.
        /// </summary>
        public bool? CurrentState {
            get {
                if(State == "ligado") return true;
                if(State == "desligado") return false;
                return null;
            }
        }
    }
