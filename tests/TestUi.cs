using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share App.DataRoot and one UI thread model: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Builds the program's own window as Program.Main does (preferences in a temporary data
/// folder), finds controls by name, clicks them and waits for the page's background work.
/// </summary>
internal sealed class TestUi : IDisposable
{
    internal readonly string Root;
    internal MainForm Form { get; private set; }

    static TestUi()
    {
        Environment.SetEnvironmentVariable("DALBEDEX_UI_TEST", "1");
        // Every outside address the network code names goes to this machine.
        NetHost.Host = "127.0.0.1";
    }

    internal TestUi() : this(true) { }

    internal TestUi(bool window)
    {
        Root = UseTempDataRoot();
        if (window) Show(ProductPreferences.Load());
    }

    /// <summary>Opens the window on these preferences, for a test that writes its data first.</summary>
    internal void Show(ProductPreferences prefs)
    {
        Program.ApplyLook(prefs);
        Form = new MainForm(prefs);
        Form.Show();
        Application.DoEvents();
    }

    /// <summary>Points App.DataRoot at a new empty folder.</summary>
    internal static string UseTempDataRoot()
    {
        string root = Path.Combine(Path.GetTempPath(), "belmelix-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        App.DataRoot = root;
        return root;
    }

    /// <summary>Opens a page from the menu, as a click on its sidebar item does.</summary>
    internal Control Open(string title)
    {
        Control item = Find<Control>("nav-" + title);
        ((Button)item).PerformClick();
        Application.DoEvents();
        Assert.Equal(title, Form.CurrentTitle);
        return Form.OpenPage(title);
    }

    internal T Find<T>(string name) where T : Control { return Find<T>(Form, name); }

    /// <summary>The text of the window's latest notice.</summary>
    internal string ToastText() { return Find<DalbedexToast>("toast").Text; }

    internal static T Find<T>(Control root, string name) where T : Control
    {
        Control found = root.Controls.Find(name, true).FirstOrDefault(c => c is T);
        Assert.True(found != null, "control not found: " + name);
        return (T)found;
    }

    /// <summary>Raises a control's protected event method (OnClick, OnKeyDown…), as the control does on input.</summary>
    internal static void Raise(Control control, string method, EventArgs e)
    {
        typeof(Control).GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(control, new object[] { e });
    }

    /// <summary>Clicks a button of the page and waits for the work it started.</summary>
    internal void Click(string name)
    {
        Find<Button>(name).PerformClick();
        Wait();
    }

    /// <summary>Pumps the window's messages until no background run is pending.</summary>
    internal void Wait(int timeoutMs = 60000) { WaitFor(() => Form.Pending == 0, timeoutMs); }

    internal static void WaitFor(Func<bool> done, int timeoutMs = 60000)
    {
        DateTime limit = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < limit, "timed out");
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Application.DoEvents();
    }

    /// <summary>Starts a copy of sleep at exe, so the process list shows it under that name.</summary>
    internal static Process StartSleep(string exe, int seconds)
    {
        File.Copy("/bin/sleep", exe);
        Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
        Process process = Process.Start(new ProcessStartInfo(exe, seconds.ToString()) { UseShellExecute = false });
        // Start returns before the child has taken its new name; the pages look processes up by name.
        string name = Path.GetFileName(exe);
        for (int i = 0; i < 100 && Process.GetProcessesByName(name).Length == 0; i++) Thread.Sleep(50);
        return process;
    }

    /// <summary>Ends a process that a test started, if it still runs.</summary>
    internal static void Stop(Process process)
    {
        try { process.Kill(); process.WaitForExit(5000); } catch { }
        process.Dispose();
    }

    public void Dispose()
    {
        if (Form != null) { Form.Dispose(); App.MainWindow = null; }
        try { Directory.Delete(Root, true); } catch { }
    }
}
