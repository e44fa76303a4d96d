/*
 * Starts the tray bridge as one instance per install folder. When given an argument, it instead
 * acts as a small controller that toggles autostart or posts a message to the running instance's
 * window, which it finds by title. A hash of the install folder forms one identity string shared
 * by the mutex, the window-title lookup and the Run registry value, so copies in different folders
 * do not interfere. The update window runs a Node updater script as a child process and turns its
 * tagged JSON output lines into on-screen progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Program
{
    public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
    public static readonly string Data = Path.Combine(Root, ".local");
    /// <summary>
    /// Upper-cases the install path before hashing, so paths differing only in letter case give the
    /// same identity. The 64-character SHA-256 hex string is cut to its first 20 characters, giving
    /// "CodexPocket-" plus 20 hex digits.
    /// </summary>
    public static readonly string Identity =
        "CodexPocket-" + BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(Root.ToUpperInvariant()))).Replace("-", "").Substring(0, 20);
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr FindWindow(string cls, string title);
    [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(uint processId);

    public static bool AutoStartEnabled()
    {
        // Autostart counts as enabled only when the value equals the quoted path of the current
        // executable, so a missing value or one written from another location reads as disabled.
        using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
            return key != null && (string)key.GetValue(Identity) == "\"" + Application.ExecutablePath + "\"";
    }

    public static void SetAutoStart(bool enabled)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            // The path is stored in quotes so a folder containing spaces still launches. Deleting
            // passes false, so turning autostart off when no value exists does not throw.
            if (enabled) key.SetValue(Identity, "\"" + Application.ExecutablePath + "\"");
            else key.DeleteValue(Identity, false);
        }
    }

    private static int ActivatePairing()
    {
        // Returns 1 when no window carries the identity title, and 0 once the message has been
        // queued.
        var hwnd = FindWindow(null, Identity);
        if (hwnd == IntPtr.Zero) return 1;
        uint processId;
        GetWindowThreadProcessId(hwnd, out processId);
        // Lets the running instance's process take the foreground, so it can raise its own window
        // when it receives the posted message.
        AllowSetForegroundWindow(processId);
        return PostMessage(hwnd, 0x8003, IntPtr.Zero, IntPtr.Zero) ? 0 : 1;
    }

    [STAThread]
    static int Main(string[] args)
    {
        // Exit codes for command use are 0 for done, 1 for no running window or a failed post, 2
        // for an unknown argument, and 3 when the window still exists after 30 seconds of waiting
        // for exit.
        if (args.Length > 0 && (args[0] == "--autostart-on" || args[0] == "--autostart-off"))
        {
            SetAutoStart(args[0] == "--autostart-on");
            return 0;
        }
        if (args.Length > 0 && args[0] == "--pair") return ActivatePairing();
        if (args.Length > 0)
        {
            int command;
            switch (args[0])
            {
                case "--start": command = 0x8001; break;
                case "--stop": command = 0x8002; break;
                // 16 is WM_CLOSE; the other two are values in the application message range.
                case "--exit": command = 16; break;
                default: return 2;
            }
            IntPtr hwnd = FindWindow(null, Identity);
            if (hwnd == IntPtr.Zero || !PostMessage(hwnd, command, IntPtr.Zero, IntPtr.Zero)) return 1;
            // Only exit waits here. The loop polls every 50 ms until the title disappears or 30000
            // ms pass, then checks once more so a close right at the deadline still returns 0.
            if (command == 16)
            {
                var stopwatch = Stopwatch.StartNew();
                while (FindWindow(null, Identity) != IntPtr.Zero && stopwatch.ElapsedMilliseconds < 30000) Thread.Sleep(50);
                return FindWindow(null, Identity) == IntPtr.Zero ? 0 : 3;
            }
            return 0;
        }
        bool created;
        // The mutex is held for as long as Application.Run blocks, so a second plain launch sees
        // created as false and asks the first instance's window to start pairing instead.
        using (var single = new Mutex(true, "Local\\" + Identity, out created))
        {
            if (!created) return ActivatePairing();
            // Creates the .local data folder before the tray starts; CreateDirectory does nothing
            // if the folder already exists.
            Directory.CreateDirectory(Data);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new PocketTray());
        }
        return 0;
    }
}

internal sealed class UpdateWindow : Form
{
    private readonly Label heading, details;
    private readonly TextBox notes;
    private readonly ProgressBar progress;
    private readonly Button action;
    /// <summary>
    /// busy marks a running updater, available records whether the last report offered an update so
    /// the button knows whether to install or re-check, and handedOff is set once installing
    /// begins.
    /// </summary>
    private bool busy, available, handedOff;

    public UpdateWindow()
    {
        Text = "Code Pocket · 软件更新";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ClientSize = new Size(520, 364);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        BackColor = Color.White;
        heading = new Label { Bounds = new Rectangle(24, 20, 472, 36), Font = new Font("Microsoft YaHei UI", 13), Text = "检查更新" };
        details = new Label { Bounds = new Rectangle(24, 64, 472, 36) };
        notes = new TextBox { Bounds = new Rectangle(24, 104, 472, 144), Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.White, ScrollBars = ScrollBars.Vertical };
        progress = new ProgressBar { Bounds = new Rectangle(24, 264, 472, 16) };
        action = new Button { Bounds = new Rectangle(316, 304, 180, 36), Text = "检查更新" };
        Controls.AddRange(new Control[] { heading, details, notes, progress, action });
        // The button runs a full install when an update was reported and a plain check otherwise;
        // opening the window starts a check immediately.
        action.Click += async (s, e) => await Run(!available);
        Shown += async (s, e) => await Run(true);
        // While the updater runs, the user cannot close the window, unless the installer has
        // already taken over.
        FormClosing += (s, e) => { if (busy && !handedOff && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };
    }

    private void Report(string line)
    {
        // Only stdout lines with the 15-character "POCKET_UPDATER " prefix are parsed, as a JSON
        // object whose "type" picks the case; all other lines are ignored.
        if (!line.StartsWith("POCKET_UPDATER ")) return;
        var item = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line.Substring(15));
        switch ((string)item["type"])
        {
            case "checking":
                heading.Text = "正在检查更新…";
                progress.Style = ProgressBarStyle.Marquee;
                break;
            case "available":
                available = true;
                heading.Text = "发现新版本 " + item["version"];
                notes.Text = (string)item["notes"];
                details.Text = "安装完成后自动重启，账号和配对数据会保留。";
                progress.Style = ProgressBarStyle.Blocks;
                break;
            case "current":
                available = false;
                heading.Text = "已是最新版本";
                details.Text = "当前版本 " + item["version"];
                progress.Style = ProgressBarStyle.Blocks;
                break;
            case "downloading":
                progress.Style = ProgressBarStyle.Blocks;
                progress.Value = Convert.ToInt32(item["percent"]);
                heading.Text = "正在下载更新 · " + progress.Value + "%";
                break;
            case "verifying":
                heading.Text = "正在校验安装包…";
                break;
            case "installing":
                // Once installing is reported, the button stays disabled after the run ends and
                // the window may be closed.
                handedOff = true;
                heading.Text = "正在安装更新";
                details.Text = "安装程序将关闭桥接并启动新版。";
                break;
            case "error":
                heading.Text = "更新未完成";
                details.Text = (string)item["message"];
                progress.Style = ProgressBarStyle.Blocks;
                break;
        }
    }

    private async Task Run(bool checkOnly)
    {
        busy = true; action.Enabled = false; handedOff = false; progress.Value = 0;
        // Each run uses its own uniquely named copy of node.exe in the temp folder, and the
        // finally block deletes it whatever the outcome.
        var runtime = Path.Combine(Path.GetTempPath(), "pocket-update-" + Guid.NewGuid().ToString("N") + ".exe");
        try
        {
            File.Copy(Path.Combine(Program.Root, "node.exe"), runtime);
            var info = new ProcessStartInfo(runtime, "\"" + Path.Combine(Program.Root, "updater.cjs") + "\" --gui" + (checkOnly ? " --check" : ""))
            { WorkingDirectory = Program.Root, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
            await Task.Run(() =>
            {
                using (var process = Process.Start(info))
                {
                    // stderr is drained asynchronously while stdout is read line by line, so a
                    // full stderr pipe cannot stall the child while this loop waits on stdout.
                    var error = process.StandardError.ReadToEndAsync();
                    string message;
                    while ((message = process.StandardOutput.ReadLine()) != null) Invoke(new Action(() => Report(message)));
                    process.WaitForExit();
                    // A non-zero exit becomes an exception carrying the trimmed stderr text, which
                    // the catch block shows in the details label.
                    if (process.ExitCode != 0) throw new Exception(error.GetAwaiter().GetResult().Trim());
                }
            });
        }
        catch (Exception exception) { heading.Text = "更新未完成"; details.Text = exception.Message; progress.Style = ProgressBarStyle.Blocks; }
        finally { File.Delete(runtime); busy = false; action.Text = available ? "下载并安装更新" : "重新检查"; action.Enabled = !handedOff; }
    }
}
