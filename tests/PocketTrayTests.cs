/*
 * Starts PocketTray.exe under Mono from a private copy of out/ and drives it with command-line
 * switches, the way a user would. A second process started with a switch must reach the running
 * tray. State is observed through .local/tray-status.json, bridge.env and bridge.log, polling with
 * Tray.Until. The Tray helper owns the copied folder and the tray process. When disposed, it kills
 * the tray and also the bridge whose pid the status file reports. The "tray" collection stops
 * xUnit from running these tests in parallel with TrayMenuTests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// Tests in one xUnit collection run one after another, so two trays never compete for the same
/// windows or Run key.
/// </summary>
[Collection("tray")]
public class PocketTrayTests
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindow(string cls, string title);
    [DllImport("user32.dll")] static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l);

    /// <summary>
    /// While the tray is not running, a switch has nothing to reach and returns 1. Once the tray is
    /// running, the same switches return 0.
    /// </summary>
    [Fact]
    public void SwitchesReachTheRunningTray()
    {
        using (var tray = new Tray())
        {
            Assert.Equal(1, tray.Switch("--start"));
            tray.Start();
            Assert.True(Tray.Until(() => tray.Status().Contains("\"state\":\"ready\"")), tray.Status());
            Assert.Equal(0, tray.Switch("--stop"));
            // Under Mono the tray's 3 s retry timer does not tick while its form is hidden, so a
            // start is sent only once the old bridge is gone.
            Assert.True(Tray.Until(() => tray.Status().Contains("\"bridgePid\":null,\"state\":\"stopped\"")), tray.Status());
            // This start is sent only after the status shows a null bridgePid, as the comment
            // above explains.
            Assert.Equal(0, tray.Switch("--start"));
            Assert.True(Tray.Until(() => tray.Status().Contains("\"state\":\"ready\"")), tray.Status());
            // Ready opened the pairing window; once it is closed, --pair opens it again.
            Assert.True(Tray.Until(() => FindWindow(null, "Code Pocket · 绑定手机") != IntPtr.Zero));
            // The pairing window is found by its title and sent message 16, and the next line
            // waits until the window is gone.
            PostMessage(FindWindow(null, "Code Pocket · 绑定手机"), 16, IntPtr.Zero, IntPtr.Zero);
            Assert.True(Tray.Until(() => FindWindow(null, "Code Pocket · 绑定手机") == IntPtr.Zero));
            Assert.Equal(0, tray.Switch("--pair"));
            Assert.True(Tray.Until(() => FindWindow(null, "Code Pocket · 绑定手机") != IntPtr.Zero));
            // The bridge pid is read from the status before the exit switch, since the status file
            // is the only place it appears.
            var bridge = int.Parse(System.Text.RegularExpressions.Regex.Match(tray.Status(), "\"bridgePid\":(\\d+)").Groups[1].Value);
            Assert.Equal(0, tray.Switch("--exit"));
            // The exit switch must not return until the tray has ended.
            Assert.True(tray.Process.HasExited);
            // GetProcessById throws ArgumentException when no process has that id, so this shows
            // the bridge ended with the tray.
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(bridge));
            // With the tray gone, a switch again returns 1.
            Assert.Equal(1, tray.Switch("--start"));
        }
    }

    [Fact]
    public void AutostartSwitchesSetAndClearTheRunValue()
    {
        using (var tray = new Tray())
        {
            // These switches act even though Start was never called.
            Assert.Equal(0, tray.Switch("--autostart-on"));
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"" + Path.Combine(tray.Folder, "PocketTray.exe") + "\"", key.GetValue(tray.Identity));
            Assert.Equal(0, tray.Switch("--autostart-off"));
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Null(key.GetValue(tray.Identity));
        }
    }

    [Fact]
    public void UnknownSwitchExitsTwo()
    {
        // Runs straight from out/ without a copy, since the unknown switch is refused before
        // anything else happens.
        Assert.Equal(2, Programs.Run("PocketTray.exe", "--bogus").Code);
    }

    [Fact]
    public void StartKeepsAnEditedConfigAndReachesReady()
    {
        using (var tray = new Tray())
        {
            tray.Start();
            Assert.True(Tray.Until(() => tray.Status().Contains("\"state\":\"ready\"")), tray.Status());
            // The tray must leave a bridge.env it finds exactly as the user wrote it, rather than
            // rewriting it.
            Assert.Equal("PORT=0\n", File.ReadAllText(Path.Combine(tray.Data, "bridge.env")));
            // An empty match means the status holds no url of this form, so the NotEqual below
            // fails.
            var url = System.Text.RegularExpressions.Regex.Match(tray.Status(), "\"url\":\"(http://127.0.0.1:\\d+)\"").Groups[1].Value;
            Assert.NotEqual("", url);
            // The bridge reports its own state to its log in a POCKET_STATUS line, and this must
            // carry the same url the tray published.
            Assert.Contains("POCKET_STATUS {\"state\":\"ready\",\"url\":\"" + url + "\"}", File.ReadAllText(Path.Combine(tray.Data, "bridge.log")));
        }
    }

    [Fact]
    public void FirstStartWritesTheDefaultConfig()
    {
        // Passing null skips creating .local, so the tray sees a first start.
        using (var tray = new Tray(null))
        {
            tray.Start();
            // The status file is awaited first, so that bridge.env is read only after the tray has
            // set itself up.
            Assert.True(Tray.Until(() => File.Exists(Path.Combine(tray.Data, "tray-status.json"))));
            Assert.Contains("PORT=8787\n", File.ReadAllText(Path.Combine(tray.Data, "bridge.env")));
        }
    }

    [Fact]
    public void BridgeThatCannotListenPutsTheTrayInError()
    {
        // A port that is not a number must make the bridge fail. The tray then has to show an
        // error rather than stay stuck.
        using (var tray = new Tray("PORT=abc\n"))
        {
            tray.Start();
            Assert.True(Tray.Until(() => tray.Status().Contains("\"state\":\"error\"")), tray.Status());
            Assert.Contains("cannot listen", File.ReadAllText(Path.Combine(tray.Data, "bridge.log")));
        }
    }
}

/// <summary>A tray in a fresh copy of out/, so that its .local/ and Program.Identity are its own.</summary>
internal sealed class Tray : IDisposable
{
    /// <summary>
    /// A folder unique per Tray, so its Identity and its .local are unique too.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "tray-" + Guid.NewGuid().ToString("N"));
    public string Data { get { return Path.Combine(Folder, ".local"); } }
    public Process Process;

    /// <param name="config">.local/bridge.env as the user left it; null for a first start.</param>
    public Tray(string config = "PORT=0\n")
    {
        // The whole of out/ is copied, subfolders included, so the copy runs exactly as the
        // original does.
        Copy(Programs.Out, Folder);
        // No config means no .local at all, not an empty one.
        if (config == null) return;
        Directory.CreateDirectory(Data);
        File.WriteAllText(Path.Combine(Data, "bridge.env"), config);
    }

    static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        // Files first, then each subfolder through a recursive call.
        foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (var folder in Directory.GetDirectories(from)) Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
    }

    /// <summary>Program.Identity of this install (its base directory keeps the trailing slash).</summary>
    public string Identity
    {
        get
        {
            // Upper-casing and the added slash must match how the program forms its key. Otherwise
            // the Run value asserted on would have a different name.
            var root = (Folder + "/").ToUpperInvariant();
            // A SHA-256 digest is 32 bytes, 64 hex characters once the dashes are removed. The
            // first 20 of them follow "CodexPocket-".
            return "CodexPocket-" + BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(root))).Replace("-", "").Substring(0, 20);
        }
    }

    public void Start()
    {
        // The tray's stdout and stderr are redirected, so they do not mix into the test runner's
        // output.
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, "PocketTray.exe") + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        Process = Process.Start(info);
        // Reading both streams asynchronously keeps the pipes drained, so the tray never blocks on
        // a full pipe.
        Process.BeginOutputReadLine(); Process.BeginErrorReadLine();
    }

    /// <summary>
    /// Each switch is a separate short-lived process in this copy's folder, so it finds this tray
    /// and no other.
    /// </summary>
    public int Switch(string argument) { return Programs.Run("PocketTray.exe", argument, folder: Folder).Code; }

    public string Status()
    {
        // When the file is missing or being rewritten, IOException gives "", which makes the
        // Contains checks fail so that Until keeps polling.
        try { return File.ReadAllText(Path.Combine(Data, "tray-status.json")); } catch (IOException) { return ""; }
    }

    /// <summary>
    /// The condition is checked before any sleep. Until returns false on timeout instead of
    /// throwing, so callers can pass it to Assert.True with the status as the message.
    /// </summary>
    public static bool Until(Func<bool> condition, int milliseconds = 20000)
    {
        var watch = Stopwatch.StartNew();
        // Polls every 100 ms. With the default of 20000 ms, that is at most about 200 checks.
        while (!condition()) { if (watch.ElapsedMilliseconds > milliseconds) return false; Thread.Sleep(100); }
        return true;
    }

    public void Dispose()
    {
        // Null when Start was never called, as in the autostart test. Then only the folder has to
        // go.
        if (Process != null)
        {
            // The bridge is the tray's child: stop it with the tray.
            var bridge = System.Text.RegularExpressions.Regex.Match(Status(), "\"bridgePid\":(\\d+)");
            // The tray may already have ended, for example after the exit switch.
            if (!Process.HasExited) Process.Kill();
            // The bridge may already be gone, and then GetProcessById throws ArgumentException,
            // which is ignored.
            if (bridge.Success) try { Process.GetProcessById(int.Parse(bridge.Groups[1].Value)).Kill(); } catch (ArgumentException) { }
            Process.WaitForExit();
        }
        // The folder is deleted last, after both processes have ended and released their files.
        Directory.Delete(Folder, true);
    }
}
