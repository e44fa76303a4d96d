/*
 * Shows a resizable, read-only guide for moving a ChatGPT web login from Chrome on this computer
 * to the paired phone. Two buttons put the dot page address and the Chrome remote-debugging
 * address on the clipboard. Everything is built in the constructor, and the form keeps no state
 * beyond its controls.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed class WebAuthorizationGuide : Form
{
    public WebAuthorizationGuide()
    {
        Text = "Code Pocket · 网页授权指南";
        // Takes the window icon from the running executable, so the guide shows the same icon as
        // the program that opened it.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ClientSize = new Size(620, 660);
        MinimumSize = new Size(560, 540);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Microsoft YaHei UI", 10);
        BackColor = Color.White;

        var title = new Label { Text = "电脑离线，也能继续使用 dot 和 ChatGPT", Dock = DockStyle.Top, Height = 64, Padding = new Padding(20, 18, 12, 0), Font = new Font("Microsoft YaHei UI", 14) };
        // A borderless read-only multiline TextBox holds the text instead of a Label, so it can
        // scroll vertically when the window shrinks toward its 560×540 minimum and the user can
        // select and copy from it.
        var body = new TextBox
        {
            Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.White,
            Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical,
            Text =
                "当前支持 Windows 上的 Google Chrome。授权时电脑与手机需已配对并连接，电脑 Codex 与 Chrome 应使用同一个 ChatGPT 账号。" + Environment.NewLine + Environment.NewLine +
                "1. 在 Chrome 登录 ChatGPT" + Environment.NewLine +
                "打开 https://chatgpt.com/dots ，保留一个已登录的 dot 标签页。不要使用 Edge 或其他浏览器代替。" + Environment.NewLine + Environment.NewLine +
                "2. 开启 Chrome 远程调试" + Environment.NewLine +
                "在 Chrome 地址栏输入 chrome://inspect/#remote-debugging，按页面提示启用远程调试。授权期间保持 Chrome 运行；出现调试连接提示时，确认来自本机 Code Pocket 后允许连接。若 Chrome 没有此入口，请先更新 Chrome。" + Environment.NewLine + Environment.NewLine +
                "3. 在手机执行授权" + Environment.NewLine +
                "打开 Code Pocket → 左侧栏设置 → 连接方式 → 从电脑授权。手机只显示操作说明和授权状态，不需要在手机浏览器重复登录。" + Environment.NewLine + Environment.NewLine +
                "4. 等待手机显示“授权成功”" + Environment.NewLine +
                "选择“网页连接”，即可通过手机网络使用 dot 和 ChatGPT。选择“电脑连接”则优先使用电脑，电脑离线时 dot 和 ChatGPT 自动使用已授权网页通道。Codex 必须连接电脑，网页模式不能使用 Codex。" + Environment.NewLine + Environment.NewLine +
                "授权范围与注意事项" + Environment.NewLine +
                "迁移的是整个 ChatGPT 网页登录会话，不限于 dot；只授权给自己的手机。登录态保存在手机，桥接不会将其持久化。授权成功后可以关闭 Chrome 调试；重新授权时再开启。手机自身必须能访问 chatgpt.com。" + Environment.NewLine + Environment.NewLine +
                "没有成功？" + Environment.NewLine +
                "• 检查手机是否已连接此电脑、Chrome 是否仍在运行且已开启调试。" + Environment.NewLine +
                "• Chrome 只保留一个 dot 页面，并确认与电脑 Codex 是同一账号。" + Environment.NewLine +
                "• 手机网络切换或超时后，在连接设置点击“重新验证授权”。登录失效时重新从电脑授权。",
        };
        // A TextBox has no inner padding, so it is wrapped in a panel whose padding gives the side
        // and bottom margins.
        var bodyPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 0, 24, 12) };
        bodyPanel.Controls.Add(body);
        var buttonsPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, Padding = new Padding(16, 6, 0, 0) };
        var dot = new Button { Text = "复制 dot 网页地址", AutoSize = true };
        // Each button copies a fixed address and then relabels itself as confirmation, and the new
        // label stays for the life of the window.
        dot.Click += (sender, args) => { Clipboard.SetText("https://chatgpt.com/dots"); dot.Text = "已复制 dot 地址"; };
        var debug = new Button { Text = "复制 Chrome 调试地址", AutoSize = true };
        debug.Click += (sender, args) => { Clipboard.SetText("chrome://inspect/#remote-debugging"); debug.Text = "已复制调试地址"; };
        buttonsPanel.Controls.AddRange(new Control[] { dot, debug });
        // Docking is laid out from the last-added control backward, so the Fill panel is added
        // first and gets only the space left after the bottom buttons and the top title are
        // placed.
        Controls.Add(bodyPanel);
        Controls.Add(buttonsPanel);
        Controls.Add(title);
    }
}
