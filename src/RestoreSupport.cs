/*
 * Holds the data describing Windows restore points: single entries, a snapshot of protection state
 * with its points, the outcome of creating a point, diagnostic readings and a scope request. The
 * snapshot works out its newest point, its newest point with a given description prefix and a
 * recency flag from its Points list, and treats a null list as empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using IO = System.IO;

/// <summary>
/// One Windows restore point as reported by the OS.
/// </summary>
public class RestorePointEntry {
    public int Sequence { get; set; }
    public string Description { get; set; }
    public string Created { get; set; }
}

public class RestoreSnapshot {
    public string Protection { get; set; }
    public string Detail { get; set; }
    public string Error { get; set; }
    public RestoreDiagnosis Diagnosis { get; set; }
    public List<RestorePointEntry> Points { get; set; }

    public RestorePointEntry Latest {
        get {
            // Sorts Created as text, not as parsed time, so the result is the newest point only
            // when Created strings sort in time order. A null or empty Points list gives null.
            return (Points ?? new List<RestorePointEntry>()).OrderByDescending(p => p.Created, StringComparer.Ordinal).FirstOrDefault();
        }
    }

    /// <summary>
    /// Matches only descriptions starting with "BelmeLix" (the name RestoreManager.Create gives its
    /// points) in any letter case; a null Description counts as empty and never matches.
    /// </summary>
    public RestorePointEntry LatestDalbedex {
        get {
            return (Points ?? new List<RestorePointEntry>())
                .Where(p => (p.Description ?? "").StartsWith("BelmeLix", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(p => p.Created, StringComparer.Ordinal)
                .FirstOrDefault();
        }
    }

    public bool Recent {
        get {
            // Is true if any point passes RestoreManager.IsRecent against the current UTC time,
            // which is read again for each point. A null list gives false.
            return (Points ?? new List<RestorePointEntry>()).Any(p => RestoreManager.IsRecent(p, DateTime.UtcNow));
        }
    }
}

public class RestoreCreationResult {
    public string Code { get; set; }
    public string Message { get; set; }
    public string Error { get; set; }
    public string[] Warnings { get; set; }
    public RestorePointEntry Point { get; set; }
    public RestorePointEntry Latest { get; set; }
    public RestoreDiagnosis Diagnosis { get; set; }
    public bool Blocked { get; set; }
}

public class RestoreDiagnosis {
    public string Drive { get; set; }
    public string DriveProtection { get; set; }
    public string EnableError {get;set;}
    public int VssStart { get; set; }
    public int SwprvStart { get; set; }
    public long FreeBytes { get; set; }
    public bool PolicyDisabled { get; set; }

    public RestoreDiagnosis() {
        // These start at -1 rather than 0, so a value never filled in can be told apart from a
        // real zero.
        VssStart = SwprvStart = -1;
        FreeBytes = -1;
    }
}
public class RestoreScopeRequest {
    public string Id {get;set;}
    public string Sid {get;set;}
    public string Created {get;set;}
    public string Scope {get;set;}
    public string Value {get;set;}
    public bool Confirmed {get;set;}
    public bool CriticalConfirmed {get;set;}
    public string SessionStart {get;set;}
    public string[] RecordIds {get;set;}
    public string[] FeatureIds {get;set;}
    public string[] SecurityIds {get;set;}
}
