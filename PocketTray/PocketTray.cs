/*
 * Runs a hidden Windows Forms tray application that supervises a Node bridge process, shows QR
 * codes for pairing a phone, and reports available updates. A 3-second timer calls Tick, which
 * starts the bridge while it is wanted and none is running. Output lines from the bridge that
 * begin with POCKET_ are handed back to the UI thread, where they change the state, open the
 * pairing window or flag an update; all other output is appended to bridge.log. Every state change
 * ends in Publish, which refreshes the menu and tray text and rewrites a JSON status file. Closing
 * is delayed until the bridge has exited, and then the Exited handler ends the message loop.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class PocketTray : Form {
  private static Icon LoadTrayIcon() {
    // The icon is cloned so that both the resource stream and the icon read from it can be
    // disposed here while the tray keeps a usable copy.
    using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("TrayIcon.ico")) using (var src = new Icon(s)) return (Icon)src.Clone();
  }

  private readonly NotifyIcon icon = new NotifyIcon();
  private readonly Icon trayIcon = LoadTrayIcon();
  private readonly ToolStripMenuItem status = new ToolStripMenuItem("等待 Codex 桌面");
  private readonly ToolStripMenuItem start = new ToolStripMenuItem("启动桥接");
  private readonly ToolStripMenuItem stop = new ToolStripMenuItem("停止桥接");
  private readonly ToolStripMenuItem auto = new ToolStripMenuItem("开机自启动");
  private readonly ToolStripMenuItem checkUpdate = new ToolStripMenuItem("检查更新");
  private readonly ToolStripMenuItem installUpdate = new ToolStripMenuItem("更新并重启");
  private readonly Timer timer = new Timer();
  private readonly Timer updateTimer = new Timer();
  private readonly JavaScriptSerializer json = new JavaScriptSerializer();
  private readonly object logLock = new object();

  private Process bridge;
  /// <summary>
  /// Starts true, so the first Tick launches the bridge. A bridge exit with a nonzero code sets it
  /// to false, so the timer does not restart a failing bridge.
  /// </summary>
  private bool desired = true;
  private bool exiting, ready;
  private bool stopping;
  private string url = "";
  private string state = "waiting";
  [DllImport("kernel32.dll", EntryPoint = "WaitNamedPipe", CharSet = CharSet.Unicode)]
  private static extern bool WaitNamedPipe(string name, uint timeout);
  private Form pairingWindow;
  private long pairingExpiresAt;
  private UpdateWindow updateWindow;
  private WebAuthorizationGuide authorizationGuide;

  /// <summary>
  /// Builds the pairing window from the JSON the bridge sends after a pair request. The payload
  /// holds png, binding and expiresAt, and may also hold wechatPng and wechatBinding. An error key
  /// shows a message box instead, and any earlier pairing window is closed before the new one is
  /// built.
  /// </summary>
  private void ShowPairing(string payload) {
    var data = json.DeserializeObject(payload) as System.Collections.Generic.Dictionary<string, object>;
    if (data.ContainsKey("error")) {
      MessageBox.Show((string)data["error"], "绑定手机");
      return;
    }
    if (pairingWindow != null) pairingWindow.Close();
    var colors = new Color[] { Color.FromArgb(245, 245, 247), Color.FromArgb(229, 229, 234), Color.FromArgb(110, 110, 115), Color.FromArgb(0, 122, 255) };
    var form = new Form {
      Text = "Code Pocket · 绑定手机", Icon = trayIcon, ClientSize = new Size(400, 560), StartPosition = FormStartPosition.CenterScreen,
      FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, BackColor = colors[0],
      Font = new Font("Microsoft YaHei UI", 9.75F)
    };
    Bitmap bitmap;
    // The image string is split on its first comma and the part after it is decoded. For example,
    // "data:image/png;base64,AAAA" yields "AAAA".
    var bytes = Convert.FromBase64String(((string)data["png"]).Split(',')[1]);
    // The image is copied into a new Bitmap, so the stream and the decoded image can be disposed
    // here.
    using (var stream = new MemoryStream(bytes)) using (var image = Image.FromStream(stream)) bitmap = new Bitmap(image);
    Bitmap wechatBitmap = null;
    if (data.ContainsKey("wechatPng")) {
      var wechatBytes = Convert.FromBase64String(((string)data["wechatPng"]).Split(',')[1]);
      using (var stream = new MemoryStream(wechatBytes)) using (var image = Image.FromStream(stream)) wechatBitmap = new Bitmap(image);
    }
    var card = new Panel { Bounds = new Rectangle(20, 20, 360, 440), BackColor = Color.White };
    card.Paint += (s, e) => { using (var pen = new Pen(colors[1])) e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1); };
    var picture = new PictureBox { Image = bitmap, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(60, 28, 240, 240) };
    var title = new Label { Text = "扫码连接手机", Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(20, 284, 320, 30) };
    var caption = new Label { Text = "在 Code Pocket 中扫码，邀请 5 分钟内有效", ForeColor = colors[2],
      TextAlign = ContentAlignment.TopCenter, Bounds = new Rectangle(20, 316, 320, 44) };
    var regenerate = new Button { Text = "重新生成", Bounds = new Rectangle(28, 372, 148, 40), FlatStyle = FlatStyle.Flat, BackColor = colors[3], ForeColor = Color.White, Cursor = Cursors.Hand };
    regenerate.FlatAppearance.BorderSize = 0;
    // Regenerate closes this window first. Its FormClosed handler then clears pairingWindow, so
    // the parameterless ShowPairing asks the bridge for a fresh invite instead of re-showing this
    // window.
    regenerate.Click += (s, e) => { form.Close(); ShowPairing(); };
    var copy = new Button { Text = "复制凭据", Bounds = new Rectangle(184, 372, 148, 40), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(235, 235, 240), ForeColor = Color.Black, Cursor = Cursors.Hand };
    copy.FlatAppearance.BorderSize = 0;
    var binding = (string)data["binding"];
    var tip = new ToolTip(); tip.SetToolTip(copy, binding);
    // The lambda reads the captured binding variable, so it copies whichever credential the switch
    // link last selected.
    copy.Click += (s, e) => { Clipboard.SetText(binding); copy.Text = "已复制"; };
    card.Controls.AddRange(new Control[] { picture, title, caption, regenerate, copy });
    form.Controls.Add(card);
    var links = new FlowLayoutPanel { Bounds = new Rectangle(20, 472, 360, 28), FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
    if (wechatBitmap != null) {
      var showingWechat = false;
      var switchCode = new LinkLabel { Text = "切换到微信小程序二维码", AutoSize = true, LinkColor = colors[3], Margin = new Padding(0, 0, 18, 0) };
      // Each click flips between the two QR codes. The picture, the copied credential, its
      // tooltip, the caption and the link text are all changed together so they always describe
      // the same code.
      switchCode.LinkClicked += (s, e) => {
        showingWechat = !showingWechat;
        picture.Image = showingWechat ? wechatBitmap : bitmap;
        binding = showingWechat ? (string)data["wechatBinding"] : (string)data["binding"];
        tip.SetToolTip(copy, binding); copy.Text = "复制凭据";
        caption.Text = showingWechat ? "两码共用一次邀请；需要电脑在线及有效 VIP" : "在 Code Pocket 中扫码，邀请 5 分钟内有效";
        switchCode.Text = showingWechat ? "返回局域网二维码" : "切换到微信小程序二维码";
      };
      links.Controls.Add(switchCode);
    }
    var guide = new LinkLabel { Text = "网页授权指南", AutoSize = true, LinkColor = colors[3], Margin = new Padding(0) };
    guide.LinkClicked += (s, e) => ShowAuthorizationGuide();
    links.Controls.Add(guide);
    form.Controls.Add(links);
    form.Controls.Add(new Label { Text = "配对和账号数据保存在此电脑上", ForeColor = Color.FromArgb(160, 160, 165), Font = new Font("Microsoft YaHei UI", 8.25F), TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(20, 516, 360, 24) });
    // The window clears pairingWindow only if it is still the current one, so a replaced window
    // closing late cannot clear a newer window's reference.
    form.FormClosed += (s, e) => { bitmap.Dispose(); if (wechatBitmap != null) wechatBitmap.Dispose(); tip.Dispose(); if (pairingWindow == form) pairingWindow = null; };
    // The expiry is compared against Unix milliseconds in ShowPairing, which decides whether this
    // window can be shown again without a new request.
    pairingExpiresAt = Convert.ToInt64(data["expiresAt"]);
    pairingWindow = form;
    form.Show();
    form.Activate();
  }

  public PocketTray() {
    Text = Program.Identity;
    ShowInTaskbar = false;
    FormBorderStyle = FormBorderStyle.FixedToolWindow;
    // Reading Handle forces the window handle to be created even though the form is never shown.
    // BeginInvoke and the custom messages in WndProc both need that handle.
    var unusedHandle = Handle;
    var config = Path.Combine(Program.Data, "bridge.env");
    // A commented template is written only when the file is missing, so edits the user has made
    // are kept. It is encoded without a byte order mark.
    if (!File.Exists(config)) File.WriteAllText(config,
      "# CodePocket bridge settings. Restart after changes.\n" +
      "PORT=8787\n" +
      "# RELAY_URL=wss://your-domain/bridge\n" +
      "# RELAY_BRIDGE_KEY=your-relay-key\n" +
      "# TLS_CERT=C:/cert/fullchain.pem\n" +
      "# TLS_KEY=C:/cert/privkey.pem\n" +
      "# BIND_HOST=0.0.0.0\n", new UTF8Encoding(false));
    var menu = new ContextMenuStrip();
    status.Enabled = false; menu.Items.Add(status);
    menu.Items.Add(new ToolStripSeparator());
    menu.Items.Add("绑定手机", null, (s, e) => ShowPairing());
    menu.Items.Add("网页授权指南", null, (s, e) => ShowAuthorizationGuide());
    menu.Items.Add("登录 Claude Code", null, (s, e) => Process.Start(new ProcessStartInfo("powershell.exe",
      "-NoProfile -ExecutionPolicy Bypass -File " + Quote(Path.Combine(Program.Root, "tools/login-claude-official.ps1"))){UseShellExecute=true,WindowStyle=ProcessWindowStyle.Normal}));
    menu.Items.Add(new ToolStripSeparator());
    start.Click += (s, e) => { desired = true; Tick(); Publish(); };
    stop.Click += (s, e) => Stop();
    menu.Items.Add(start); menu.Items.Add(stop);
    checkUpdate.Click += (s, e) => StartUpdate();
    installUpdate.Enabled = false; installUpdate.Click += (s, e) => StartUpdate();
    menu.Items.Add(checkUpdate); menu.Items.Add(installUpdate);
    menu.Items.Add("编辑连接配置", null, (s, e) => Act(() => Process.Start("notepad.exe", Quote(config))));
    menu.Items.Add("打开日志目录", null, (s, e) => Act(() => Process.Start("explorer.exe", Quote(Program.Data))));
    // With CheckOnClick, Checked already holds the toggled value when Click runs. Publish then
    // reads the real autostart setting back, so the checkmark matches what was actually saved.
    auto.Checked = Program.AutoStartEnabled(); auto.CheckOnClick = true;
    auto.Click += (s, e) => Act(() => { Program.SetAutoStart(auto.Checked); Publish(); });
    menu.Items.Add(auto);
    menu.Items.Add(new ToolStripSeparator());
    menu.Items.Add("退出并停止桥接", null, (s, e) => Close());
    icon.Icon = trayIcon; icon.Text = "Code Pocket"; icon.ContextMenuStrip = menu; icon.Visible = true;
    icon.DoubleClick += (s, e) => ShowPairing();
    // Clicking a balloon opens the updater only after an update has been found. Balloons for
    // errors or startup notices do nothing when clicked.
    icon.BalloonTipClicked += (s, e) => { if (installUpdate.Enabled) StartUpdate(); };
    timer.Interval = 3000; timer.Tick += (s, e) => Tick(); timer.Start();
    // 6 × 60 × 60 × 1000 = 21,600,000 ms, so updates are checked every six hours after the first
    // check.
    updateTimer.Interval = 6 * 60 * 60 * 1000;
    updateTimer.Tick += async (s, e) => await CheckAvailable();
    updateTimer.Start();
    // The first update check is queued on the message loop so that it runs after the constructor
    // returns, on the UI thread.
    BeginInvoke((Action)(async () => await CheckAvailable()));
    Tick();
  }

  /// <summary>
  /// Always passes false, so the form stays hidden even when the message loop tries to show it.
  /// </summary>
  protected override void SetVisibleCore(bool value) { base.SetVisibleCore(false); }

  protected override void WndProc(ref Message message) {
    // Three numbered window messages allow control from outside the UI: start the bridge, stop it,
    // or open pairing. Any other message goes to the default handling.
    if (message.Msg == 32769) { desired = true; Tick(); Publish(); return; }
    if (message.Msg == 32770) { Stop(); return; }
    if (message.Msg == 32771) { ShowPairing(); return; }
    base.WndProc(ref message);
  }

  private static string Quote(string value) { return "\"" + value + "\""; }
  /// <summary>
  /// Turns any exception from a user action into an error balloon instead of an unhandled crash.
  /// </summary>
  private void Act(Action action) { try { action(); } catch (Exception e) { icon.ShowBalloonTip(5000, "Code Pocket", e.Message, ToolTipIcon.Error); } }
  /// <summary>
  /// Pairing needs a bridge that has reported ready. A window that has not expired is brought back;
  /// otherwise "pair" is written to the bridge's stdin, and the bridge answers with a POCKET_PAIR
  /// line that reaches ShowPairing(payload).
  /// </summary>
  private void ShowPairing() {
    if (!ready) { icon.ShowBalloonTip(3000, "Code Pocket", desired ? "电脑服务正在启动，请稍后再试。" : "请先启动桥接。", ToolTipIcon.Info); return; }
    if (pairingWindow != null && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < pairingExpiresAt) {
      pairingWindow.WindowState = FormWindowState.Normal; pairingWindow.Show(); pairingWindow.Activate(); return;
    }
    Act(() => { bridge.StandardInput.WriteLine("pair"); bridge.StandardInput.Flush(); });
  }

  private void ShowAuthorizationGuide() {
    // Only one guide window exists at a time. A repeat request brings the open one to the front,
    // and closing it clears the field so the next request builds a new one.
    if (authorizationGuide != null) { authorizationGuide.Activate(); return; }
    authorizationGuide = new WebAuthorizationGuide();
    authorizationGuide.FormClosed += (s, e) => { authorizationGuide = null; };
    authorizationGuide.Show();
  }

  private void StartUpdate() {
    // Same single-instance rule as the guide window, applied to the update window.
    if (updateWindow != null) { updateWindow.Activate(); return; }
    updateWindow = new UpdateWindow();
    updateWindow.FormClosed += (s, e) => { updateWindow = null; };
    updateWindow.Show();
  }

  /// <summary>
  /// Runs updater.cjs in check mode and scans its stdout for POCKET_UPDATER lines of type
  /// available. For these it enables the install menu item and shows a balloon.
  /// </summary>
  private async Task CheckAvailable() {
    var info = new ProcessStartInfo(Path.Combine(Program.Root, "node.exe"),
      Quote(Path.Combine(Program.Root, "updater.cjs")) + " --check --gui") { WorkingDirectory = Program.Root,
      UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
      StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
    try {
      using (var process = Process.Start(info)) {
        // Stderr is read at the same time as stdout, so neither redirected pipe can fill up and
        // block the child while the other is being drained.
        var errorTask = process.StandardError.ReadToEndAsync();
        var outputText = await process.StandardOutput.ReadToEndAsync(); var errorText = await errorTask;
        // Output that arrives after exit has begun is dropped, because the tray icon may already
        // be disposed.
        if (exiting) return; if (errorText.Length > 0) Log(errorText);
        foreach (var line in outputText.Split('\n')) {
          if (!line.StartsWith("POCKET_UPDATER ")) continue;
          // The prefix "POCKET_UPDATER " is 15 characters, so Substring(15) leaves only the JSON.
          var update = json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(line.Substring(15));
          if ((string)update["type"] != "available") continue;
          installUpdate.Enabled = true;
          icon.ShowBalloonTip(8000, "Code Pocket", "发现新版本 " + update["version"] + "，点击查看并安装。", ToolTipIcon.Info);
        }
      }
    } catch (Exception e) { if (!exiting) Log(e.Message); }
  }

  private void Log(string line) {
    // The lock is needed because the bridge's stdout and stderr handlers call Log from different
    // threads at the same time.
    lock (logLock) {
      File.AppendAllText(Path.Combine(Program.Data, "bridge.log"), DateTime.Now.ToString("s") + " " + line + Environment.NewLine, new UTF8Encoding(false));
    }
  }

  /// <summary>
  /// Refreshes the menu and tooltip from desired and state, then writes the status JSON to a
  /// temporary file and swaps it in. This way a reader sees either the old file or the new one,
  /// never a partly written one.
  /// </summary>
  private void Publish() {
    auto.Checked = Program.AutoStartEnabled();
    // Any state outside the four listed ones is shown with the stopped label.
    status.Text = state == "ready" ? "桥接正在后台运行" : state == "starting" ? "桥接启动中" : state == "waiting" ? "等待 Codex 桌面" : state == "error" ? "启动失败，请查看日志" : "桥接已停止";
    icon.Text = "Code Pocket · " + status.Text;
    start.Enabled = !desired; stop.Enabled = desired;
    var path = Path.Combine(Program.Data, "tray-status.json");
    var temp = path + ".tmp";
    File.WriteAllText(temp, json.Serialize(new {
      pid = Process.GetCurrentProcess().Id, bridgePid = bridge == null ? (int?)null : bridge.Id,
      state = state, url = url, autoStart = auto.Checked, root = Program.Root
    }), new UTF8Encoding(false));
    // File.Replace needs an existing target, so the first write moves the temporary file into
    // place instead.
    if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
  }

  /// <summary>
  /// Does nothing unless the bridge is wanted and none is running. Because of this, the 3-second
  /// timer relaunches the bridge after it exits with code 0, which leaves desired true. A failed
  /// launch marks the state as error and stops further attempts.
  /// </summary>
  private void Tick() {
    if (!desired || bridge != null) return;
    try { StartBridge(); } catch (Exception e) { bridge.Dispose(); bridge = null; desired = false; state = "error"; Log(e.ToString()); }
    Publish();
  }

  /// <summary>
  /// Starts bridge.cjs with the user's env file and routes its output. bridge and state are set
  /// before Start, so Tick will not launch a second child while this one starts.
  /// </summary>
  private void StartBridge() {
    stopping = false;
    var info = new ProcessStartInfo(Path.Combine(Program.Root, "node.exe"),
      "--env-file=" + Quote(Path.Combine(Program.Data, "bridge.env")) + " " + Quote(Path.Combine(Program.Root, "bridge.cjs"))) {
      WorkingDirectory = Program.Root, UseShellExecute = false, CreateNoWindow = true,
      RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
      StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
    };
    info.EnvironmentVariables["POCKET_PARENT"] = "1";
    info.EnvironmentVariables["POCKET_DESKTOP_AUTOSTART"] = "1";
    var child = new Process { StartInfo = info, EnableRaisingEvents = true };
    child.OutputDataReceived += (s, e) => {
      if (e.Data == null) return;
      // The prefixes "POCKET_PAIR " (12 characters) and "POCKET_UPDATE " (14 characters) are
      // removed before the JSON is parsed. Each line is marshalled to the UI thread, because this
      // handler runs on a reader thread.
      if (e.Data.StartsWith("POCKET_PAIR ")) { BeginInvoke((Action)(() => ShowPairing(e.Data.Substring(12)))); return; }
      if (e.Data.StartsWith("POCKET_UPDATE ")) { BeginInvoke((Action)(() => {
        var u = json.DeserializeObject(e.Data.Substring(14)) as System.Collections.Generic.Dictionary<string, object>;
        installUpdate.Enabled = true; icon.ShowBalloonTip(8000, "Code Pocket", "发现新版本 " + u["version"] + "，请在托盘菜单选择“更新并重启”。", ToolTipIcon.Info); })); return; }
      Log(e.Data);
      if (e.Data.StartsWith("POCKET_STATUS ")) BeginInvoke((Action)(() => {
        // A status line from a child that has already been replaced is ignored, so it cannot
        // overwrite the current bridge's state.
        if (bridge != child) return;
        var m = json.DeserializeObject(e.Data.Substring(14)) as System.Collections.Generic.Dictionary<string, object>;
        // Becoming ready records the bridge URL and opens pairing at once.
        state = (string)m["state"]; ready = state == "ready"; if (ready) { url = (string)m["url"]; ShowPairing(); }
        Publish();
      }));
    };
    child.ErrorDataReceived += (s, e) => { if (e.Data != null) Log(e.Data); };
    child.Exited += (s, e) => BeginInvoke((Action)(() => {
      // The exit code is read before Dispose. An exit with code 0 returns to waiting while the
      // bridge is still wanted, which lets the timer start it again.
      var exit = child.ExitCode; child.Dispose(); bridge = null; ready = false;
      if (exit != 0) { desired = false; state = "error"; }
      else state = desired ? "waiting" : "stopped";
      Publish();
      // When the app is closing, the bridge's exit completes the shutdown that OnFormClosing put
      // off.
      if (exiting) { icon.Visible = false; Application.ExitThread(); }
    }));
    bridge = child; state = "starting"; child.Start();
    child.BeginOutputReadLine(); child.BeginErrorReadLine();
  }

  private void Stop() {
    desired = false; ready = false; state = "stopped";
    // stopping ensures "shutdown" is sent only once. After the first send stdin is closed, so a
    // second write would fail.
    if (bridge != null && !bridge.HasExited && !stopping) {
      stopping = true;
      bridge.StandardInput.WriteLine("shutdown");
      bridge.StandardInput.Close();
    }
    Publish();
  }

  protected override void OnFormClosing(FormClosingEventArgs e) {
    timer.Stop();
    updateTimer.Stop();
    exiting = true; Stop();
    // The close is cancelled while a bridge is still running. The Exited handler then calls
    // ExitThread once the child has shut down, because exiting was set before Stop.
    if (bridge != null) { e.Cancel = true; return; }
    icon.Visible = false; icon.Dispose(); trayIcon.Dispose();
    base.OnFormClosing(e);
  }
}
