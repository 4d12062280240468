using System;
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
    internal readonly MainForm Form;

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
        if (!window) return;
        ProductPreferences prefs = ProductPreferences.Load();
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

    internal static T Find<T>(Control root, string name) where T : Control
    {
        Control found = root.Controls.Find(name, true).FirstOrDefault(c => c is T);
        Assert.True(found != null, "control not found: " + name);
        return (T)found;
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

    public void Dispose()
    {
        if (Form != null) { Form.Dispose(); App.MainWindow = null; }
        try { Directory.Delete(Root, true); } catch { }
    }
}
