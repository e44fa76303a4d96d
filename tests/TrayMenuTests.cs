/*
 * Runs PocketTray inside the test process on its own STA thread, with Program.Root as the test
 * output folder. The tests drive it through its context-menu items, which are found by their exact
 * text. Private fields of the tray, its pairing window and its update window are read by
 * reflection. Every read and click goes through the tray's UI thread with Control.Invoke. The tray
 * is shared with PocketTrayTests' collection and uses Program.Data directly, so each TrayHost
 * rewrites bridge.env before starting. Waiting always polls with Tray.Until.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// The tray created in this process as Program.Main creates it (Program.Root is the test output
/// folder, which holds the stand-ins), driven through its own menu items.
/// </summary>
[Collection("tray")]
public class TrayMenuTests
{
    /// <summary>
    /// The bridge Process object is read from the tray's private field, and its id is kept so that
    /// its end can be checked after stopping.
    /// </summary>
    [Fact]
    public void StopAndStartMenuItemsStopAndRestartTheBridge()
    {
        using (var host = new TrayHost())
        {
            var bridge = host.Get<Process>("bridge").Id;
            host.Click("停止桥接");
            // All three must hold together: the old process has ended, the field is cleared, and
            // the state reads stopped.
            Assert.True(Tray.Until(() => Gone(bridge) && host.Get<Process>("bridge") == null && host.Get<string>("state") == "stopped"));
            Assert.Contains("\"state\":\"stopped\"", File.ReadAllText(Path.Combine(Program.Data, "tray-status.json")));
            host.Click("启动桥接");
            Assert.True(Tray.Until(() => host.Get<string>("state") == "ready"));
        }
    }

    [Fact]
    public void ReadyOpensThePairingWindowWhichIsReusedRegeneratedAndCopied()
    {
        // A RELAY_URL in bridge.env gives the pairing window a second credential to switch to.
        using (var host = new TrayHost("PORT=0\nRELAY_URL=wss://relay.test/bridge\n"))
        {
            Assert.True(Tray.Until(() => host.Get<Form>("pairingWindow") != null));
            var window = host.Get<Form>("pairingWindow");
            Assert.Equal("Code Pocket · 绑定手机", host.On(() => window.Text));
            // The parameterless ShowPairing is chosen through Type.EmptyTypes. It is called on the
            // UI thread, as the menu would call it.
            host.On(() => { host.Tray.GetType().GetMethod("ShowPairing", BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null).Invoke(host.Tray, null); return 0; });
            // Showing pairing again must reuse the open window, not open a second one.
            Assert.Same(window, host.Get<Form>("pairingWindow"));
            var url = host.Get<string>("url");
            // The copied text starts with the bridge url followed by "/pair?". That is 6
            // characters, hence the prefix length url.Length + 6.
            Assert.Equal(url + "/pair?", host.On(() => { Find<Button>(window, "复制凭据").PerformClick(); return Clipboard.GetText(); }).Substring(0, url.Length + 6));
            var relay = host.On(() =>
            {
                var link = Find<LinkLabel>(window, "切换到微信小程序二维码");
                // OnLinkClicked is protected, so it is invoked by reflection with the first link
                // of the label. After the switch, the same copy button copies the relay
                // credential.
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                Find<Button>(window, "复制凭据").PerformClick();
                return Clipboard.GetText();
            });
            Assert.StartsWith("wss://relay.test/bridge?", relay);
            host.On(() => { Find<Button>(window, "重新生成").PerformClick(); return 0; });
            // Regenerating replaces the window, so the field must hold a new Form and not the old
            // one.
            Assert.True(Tray.Until(() => host.Get<Form>("pairingWindow") != null && host.Get<Form>("pairingWindow") != window));
        }
    }

    [Fact]
    public void GuideOpensOnceAndCopiesItsAddresses()
    {
        using (var host = new TrayHost())
        {
            // Two clicks must still leave a single guide form open, as the count below checks.
            host.Click("网页授权指南");
            host.Click("网页授权指南");
            var guide = host.Get<Form>("authorizationGuide");
            Assert.Equal(1, host.On(() => Application.OpenForms.OfType<WebAuthorizationGuide>().Count()));
            Assert.Equal("https://chatgpt.com/dots", host.On(() => { Find<Button>(guide, "复制 dot 网页地址").PerformClick(); return Clipboard.GetText(); }));
            Assert.Equal("chrome://inspect/#remote-debugging", host.On(() => { Find<Button>(guide, "复制 Chrome 调试地址").PerformClick(); return Clipboard.GetText(); }));
            // After a copy, the debug-address button is found under a different caption.
            Assert.NotNull(host.On(() => Find<Button>(guide, "已复制调试地址")));
        }
    }

    [Fact]
    public void UpdateAvailableFromTheBridgeOrTheUpdaterEnablesInstall()
    {
        // The feed offers version 9.9.9 with the right hash. It reaches the tray only through
        // bridge.env here, as the comment below says.
        using (var feed = new Feed(true))
        using (var host = new TrayHost("PORT=0\nPOCKET_UPDATE_FEED=" + feed.Path + "\n"))
        {
            // Only the bridge sees the feed (through bridge.env), so its POCKET_UPDATE line enables the item.
            Assert.True(Tray.Until(() => host.On(() => host.Item("更新并重启").Enabled)));
            // The item is disabled by hand, so that only the updater path can enable it again.
            host.On(() => host.Item("更新并重启").Enabled = false);
            Environment.SetEnvironmentVariable("POCKET_UPDATE_FEED", feed.Path);
            try
            {
                // CheckAvailable starts on the UI thread and returns a Task, which is not awaited.
                // Instead, polling waits for the item to be enabled.
                host.On(() => ((System.Threading.Tasks.Task)host.Tray.GetType().GetMethod("CheckAvailable", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host.Tray, null)));
                Assert.True(Tray.Until(() => host.On(() => host.Item("更新并重启").Enabled)));
            }
            finally { Environment.SetEnvironmentVariable("POCKET_UPDATE_FEED", null); }
        }
    }

    [Fact]
    public void UpdateWindowChecksThenInstallsOrShowsTheError()
    {
        // Runs once with a correct hash, where the install must proceed, and once with a wrong
        // hash, where the error must show.
        foreach (var good in new[] { true, false })
            using (var feed = new Feed(good))
            using (var host = new TrayHost())
            {
                // The variable is set after the host has started but before the update window
                // opens, so only the window's check sees it.
                Environment.SetEnvironmentVariable("POCKET_UPDATE_FEED", feed.Path);
                try
                {
                    host.Click("检查更新");
                    var window = host.Get<Form>("updateWindow");
                    // Reads a private control of UpdateWindow by field name, on the UI thread, and
                    // returns its current text.
                    Func<string, string> text = name => host.On(() => ((Control)typeof(UpdateWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window)).Text);
                    // The action button's text changes once the check has found the update. The
                    // heading is shown if the wait times out.
                    Assert.True(Tray.Until(() => text("action") == "下载并安装更新"), text("heading"));
                    Assert.Equal("发现新版本 9.9.9", text("heading"));
                    // Clicks the same action button, which is read by reflection, to start the
                    // download and install.
                    host.On(() => { ((Button)typeof(UpdateWindow).GetField("action", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window)).PerformClick(); return 0; });
                    if (good) Assert.True(Tray.Until(() => text("heading") == "正在安装更新"), text("heading"));
                    else
                    {
                        Assert.True(Tray.Until(() => text("heading") == "更新未完成"), text("heading"));
                        // With a wrong hash, the details must mention sha256.
                        Assert.Contains("sha256", text("details"));
                    }
                }
                finally { Environment.SetEnvironmentVariable("POCKET_UPDATE_FEED", null); }
            }
    }

    [Fact]
    public void AutostartToggleSetsAndClearsTheRunValue()
    {
        // Autostart is cleared first, so the first click always turns it on.
        Program.SetAutoStart(false);
        using (var host = new TrayHost())
        {
            host.Click("开机自启动");
            Assert.True(Program.AutoStartEnabled());
            host.Click("开机自启动");
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Null(key.GetValue(Program.Identity));
        }
    }

    [Fact]
    public void ShellOutsStartTheWindowsProgramsWithTheirFiles()
    {
        // A scratch folder holding scripts named after the Windows programs the tray starts.
        var folder = Path.Combine(Path.GetTempPath(), "programs-" + Guid.NewGuid().ToString("N"));
        var log = Path.Combine(folder, "log");
        Directory.CreateDirectory(folder);
        foreach (var name in new[] { "notepad.exe", "explorer.exe", "powershell.exe" })
        {
            // Each script appends its own file name and its arguments as one line to the shared
            // log.
            File.WriteAllText(Path.Combine(folder, name), "#!/bin/sh\necho \"$(basename \"$0\") $*\" >> \"" + log + "\"\n");
            Process.Start("chmod", "+x \"" + Path.Combine(folder, name) + "\"").WaitForExit();
        }
        var path = Environment.GetEnvironmentVariable("PATH");
        // The folder goes first in PATH, joined with ':', so these scripts are found before
        // anything else with the same names.
        Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
        try
        {
            using (var host = new TrayHost())
            {
                host.Click("编辑连接配置");
                host.Click("打开日志目录");
                host.Click("登录 Claude Code");
                // Three clicks must produce three log lines. The order is not checked, only that
                // each expected line is present.
                Assert.True(Tray.Until(() => File.Exists(log) && File.ReadAllLines(log).Length == 3));
                var lines = File.ReadAllLines(log);
                Assert.Contains("notepad.exe " + Path.Combine(Program.Data, "bridge.env"), lines);
                Assert.Contains("explorer.exe " + Program.Data, lines);
                Assert.Contains("powershell.exe -NoProfile -ExecutionPolicy Bypass -File " + Path.Combine(Program.Root, "tools/login-claude-official.ps1"), lines);
            }
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); Directory.Delete(folder, true); }
    }

    [Fact]
    public void ExitStopsTheBridgeAndEndsTheTray()
    {
        // Not in a using block, because the exit item itself ends the tray thread, and Dispose
        // would only click it again.
        var host = new TrayHost();
        var bridge = host.Get<Process>("bridge").Id;
        host.Click("退出并停止桥接");
        // Join returns true only once Application.Run has returned, which means the tray has shut
        // down.
        Assert.True(host.Thread.Join(20000));
        Assert.True(Gone(bridge));
        Assert.Contains("\"state\":\"stopped\"", File.ReadAllText(Path.Combine(Program.Data, "tray-status.json")));
    }

    static bool Gone(int process)
    {
        // A process that has exited, or that no longer exists (ArgumentException), both count as
        // gone.
        try { return Process.GetProcessById(process).HasExited; } catch (ArgumentException) { return true; }
    }

    /// <summary>
    /// A depth-first search of the whole control tree. It returns the first control of type T whose
    /// text matches exactly, or null.
    /// </summary>
    static T Find<T>(Control root, string text) where T : Control
    {
        foreach (Control control in root.Controls)
        {
            // A control of the wrong type or text is still searched for matching children.
            if (control is T && control.Text == text) return (T)control;
            var found = Find<T>(control, text);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>An update feed for the updater stand-in, offering 9.9.9 with a right or wrong sha256.</summary>
    sealed class Feed : IDisposable
    {
        /// <summary>
        /// The feed file path, handed to the tray through POCKET_UPDATE_FEED or bridge.env.
        /// </summary>
        public readonly string Path = System.IO.Path.GetTempFileName();
        readonly string package = System.IO.Path.GetTempFileName();

        public Feed(bool rightHash)
        {
            // A package of 200000 zero bytes. Its contents do not matter, only that a hash can be
            // taken of them.
            File.WriteAllBytes(package, new byte[200000]);
            var hash = BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(package))).Replace("-", "").ToLowerInvariant();
            // With rightHash false, the sha256 field holds 64 '0' characters in place of the
            // package's real hash.
            File.WriteAllText(Path, "{\"version\":\"9.9.9\",\"notes\":\"n\",\"package\":\"" + package + "\",\"sha256\":\"" + (rightHash ? hash : new string('0', 64)) + "\"}");
        }

        public void Dispose() { File.Delete(Path); File.Delete(package); }
    }
}

/// <summary>
/// Owns a PocketTray running on its own STA thread with a message loop. Other threads reach the
/// tray only through On, Get, Item and Click. The constructor returns only once the bridge is
/// ready.
/// </summary>
internal sealed class TrayHost : IDisposable
{
    public PocketTray Tray;
    /// <summary>
    /// The thread that created the tray and runs Application.Run. Its end marks the end of the
    /// tray.
    /// </summary>
    public readonly Thread Thread;

    /// <summary>Starts the tray with .local/bridge.env as given and waits for its bridge to be ready.</summary>
    public TrayHost(string config = "PORT=0\n")
    {
        // Program.Data is shared by all hosts, so each one writes its own bridge.env before the
        // tray reads it.
        Directory.CreateDirectory(Program.Data);
        File.WriteAllText(Path.Combine(Program.Data, "bridge.env"), config);
        var created = new ManualResetEventSlim();
        // The tray must be created and run on the same thread, since WinForms ties its controls to
        // the thread that creates them.
        Thread = new Thread(() =>
        {
            Tray = new PocketTray();
            // Mono's WinForms context posts every await's continuation to one control, made on
            // the first thread that used it; a test host outlives its trays' threads, so that
            // control is pointed at this tray, as it is when PocketTray.exe runs alone.
            typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Tray);
            // The event is set before Application.Run, because Run does not return until the tray
            // closes.
            created.Set(); Application.Run(Tray);
        });
        // The apartment state must be set before Start. The clipboard calls in the tests need STA.
        Thread.SetApartmentState(ApartmentState.STA);
        Thread.Start();
        // Waits until Tray is assigned, so that Get can use it.
        created.Wait();
        // global:: picks the Tray helper class, since Tray here is this host's field.
        Assert.True(global::Tray.Until(() => Get<string>("state") == "ready"), Get<string>("state"));
    }

    /// <summary>
    /// Tray.Invoke runs the function on the tray's thread and blocks until it returns, then passes
    /// back its result.
    /// </summary>
    public T On<T>(Func<T> action) { return (T)Tray.Invoke(action); }

    /// <summary>
    /// Reads a private instance field of PocketTray by name, on the UI thread. A wrong name or type
    /// throws.
    /// </summary>
    public T Get<T>(string field)
    {
        return On(() => (T)typeof(PocketTray).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Tray));
    }

    public ToolStripItem Item(string text)
    {
        // Single throws unless exactly one top-level menu item has this text.
        return Get<NotifyIcon>("icon").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == text);
    }

    /// <summary>
    /// Returns 0 only because On takes a Func.
    /// </summary>
    public void Click(string text) { On(() => { Item(text).PerformClick(); return 0; }); }

    public void Dispose()
    {
        // The thread may already have ended through the exit item. The Join result is not checked.
        if (Thread.IsAlive) Click("退出并停止桥接");
        Thread.Join(20000);
    }
}
