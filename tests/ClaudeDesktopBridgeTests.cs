using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>ClaudeDesktopBridge.exe fed JSON lines, beside the stand-in Claude window.</summary>
[Collection("claude")]
public class ClaudeDesktopBridgeTests
{
    /// <summary>
    /// JavaScriptSerializer gives JSON booleans and small integers back as boxed bool and int, so
    /// Assert.Equal(true, …) matches by value through object equality.
    /// </summary>
    [Fact]
    public void StatusFindsTheDesktop()
    {
        using (var desktop = new Desktop())
            Assert.Equal(true, desktop.Result("status")["connected"]);
    }

    [Fact]
    public void CreateSendSnapshotAndStop()
    {
        using (var desktop = new Desktop())
        {
            // A fresh page is on the new-chat path, which belongs to no chat, so create reports an
            // empty id.
            Assert.Equal("", desktop.Result("create")["id"]);
            var sent = desktop.Result("send", new { text = "Hello there" });
            var id = (string)sent["id"];
            Assert.True(Guid.TryParse(id, out _));
            Assert.Equal("Hello there", sent["title"]);
            // The reply counts as running for three seconds after send, so this check and the
            // refused second send must both come within that window.
            Assert.Equal(true, sent["running"]);
            Assert.Equal("Hello there", Messages(sent)[0]["text"]);
            Assert.Equal("Claude 桌面正在回复，请先等待或停止回复", desktop.Error("send", new { id = id, text = "again" }));
            Assert.Empty(desktop.Result("stop", new { id = id }));
            var after = desktop.Result("snapshot", new { id = id });
            Assert.Equal(false, after["running"]);
            // Once stopped, the reply keeps only its heading, thinking button and quote line; the
            // quoted code block and download group are left out, so the quote line is the last
            // text.
            Assert.Equal("Here is your message, quoted:", Messages(after).Last()["text"]);
            Assert.Equal("电脑已切换到其他会话；手机同步已暂停，请重新打开会话", desktop.Error("snapshot", new { id = Guid.NewGuid().ToString() }));
            Assert.Equal("桌面当前会话已变化，未停止其他会话", desktop.Error("stop", new { id = Guid.NewGuid().ToString() }));
        }
    }

    [Fact]
    public void ReadExpandsActivitiesAndRendersTheReply()
    {
        using (var desktop = new Desktop())
        {
            // Chat sends from the new-chat page with notes.txt attached and waits until the reply
            // is no longer running.
            var id = desktop.Chat("Quote `this`", desktop.File("notes.txt", "my notes"));
            var read = desktop.Result("read", new { id = id });
            var messages = Messages(read);
            // The reply's expandable thinking button becomes its own item, with the reply's id
            // plus an activity index, between the user's message and the reply.
            Assert.Equal(new[] { "message-1", "message-2:activity-0", "message-2" }, messages.Select(m => (string)m["id"]));
            Assert.Equal("notes.txt", ((Dictionary<string, object>)((ArrayList)messages[0]["attachments"])[0])["name"]);
            Assert.Equal("thinking", messages[1]["type"]);
            // The expanded thought counts "Quote" and "`this`" as 2 words, and 5 + 1 + 6 = 12
            // characters.
            Assert.Equal("Thought about Quote `this`\nThe message has 2 words and 12 characters.", messages[1]["title"]);
            // The quoted prompt sits in a group named text, which shows here as the code fence's
            // language; the MD label follows the block.
            Assert.Equal("Here is your message, quoted:\n\n\n\n```text\nQuote `this`\n```\n\nMD", messages[2]["text"]);
            var download = (Dictionary<string, object>)((ArrayList)messages[2]["attachments"])[0];
            // The reply is the first turn's second message, so its file is reply-(0 × 2 + 2).md.
            Assert.Equal("reply-2.md", download["name"]);
            Assert.Equal(true, download["download"]);
            Assert.Equal("Claude 会话标识无效，请刷新列表", desktop.Error("read", new { id = "not-a-chat" }));
        }
    }

    [Fact]
    public void AttachmentIsSavedAndPreviewed()
    {
        using (var desktop = new Desktop())
        {
            var id = desktop.Chat("Make a file", desktop.File("notes.txt", "line one\nline two"));
            // The bridge runs in the Desktop folder, so the relative directory saved resolves
            // there.
            Directory.CreateDirectory(Path.Combine(desktop.Folder, "saved"));
            var saved = desktop.Result("attachment", new { id = id, itemId = "message-2", attachmentId = "desktop-file-0", directory = "saved" });
            // The saved file is the reply's Markdown: a heading from the prompt's first line, a
            // blank line, then the prompt.
            Assert.Equal("# Make a file\n\nMake a file\n", File.ReadAllText((string)saved["path"]));
            // A file the user sent offers no download, only a preview.
            Assert.Equal("此附件使用文字预览，桌面未提供原文件下载入口", desktop.Error("attachment", new { id = id, itemId = "message-1", attachmentId = "desktop-file-0", directory = "saved" }));
            // A sent file's preview is copied through the clipboard; a reply's file is read from the side panel.
            Assert.Equal("line one\nline two", desktop.Result("attachment.preview", new { id = id, itemId = "message-1", attachmentId = "desktop-file-0", name = "notes.txt" })["text"]);
            // The side panel drops empty lines, so the blank line after the heading and the final
            // newline are missing from this text.
            Assert.Equal("# Make a file\nMake a file", desktop.Result("attachment.preview", new { id = id, itemId = "message-2", attachmentId = "desktop-file-0", name = "reply-2.md" })["text"]);
        }
    }

    [Fact]
    public void ListGivesTodaysChatsAndGoesBackToTheNewChat()
    {
        using (var desktop = new Desktop())
        {
            // Create after each chat returns to the new-chat page, so the next send starts a new
            // chat rather than a second turn.
            var first = desktop.Chat("First chat");
            desktop.Result("create");
            var second = desktop.Chat("Second chat");
            desktop.Result("create");
            var list = desktop.Result("list");
            // Chats are dated today at local midnight, so their timestamp is that midnight in Unix
            // milliseconds.
            var today = new DateTimeOffset(DateTime.Today).ToUnixTimeMilliseconds();
            var items = ((ArrayList)list["items"]).Cast<Dictionary<string, object>>().ToArray();
            // Substring(37) skips the 36-character id and its space, so items are ordered by
            // title, First before Second, whatever order the list gives.
            Assert.Equal(new[] { first + " First chat " + today, second + " Second chat " + today }, items.Select(i => i["id"] + " " + i["title"] + " " + i["timestamp"]).OrderBy(s => s.Substring(37)));
            Assert.Equal("", ((Dictionary<string, object>)list["snapshot"])["id"]);
        }
    }

    [Fact]
    public void ModelsListWithEffortsAndModelSwitches()
    {
        using (var desktop = new Desktop())
        {
            // models gives an array rather than an object, so Call is used instead of Result.
            var models = ((ArrayList)desktop.Call("models")["result"]).Cast<Dictionary<string, object>>().ToArray();
            Assert.Equal(new[] { "Opus 4.1", "Sonnet 4.5", "Haiku 4.5", "Sonnet 3.7" }, models.Select(m => (string)m["name"]));
            // Sonnet 4.5 has an extended-thinking toggle rather than levels, giving the efforts
            // standard and extended.
            Assert.Equal(new ArrayList { "standard", "extended" }, models[1]["efforts"]);
            Assert.Equal("Sonnet 4.5", desktop.Result("create")["model"]);
            var switched = desktop.Result("model", new { model = "Opus 4.1", effort = "xhigh" });
            Assert.Equal("Opus 4.1", switched["model"]);
            Assert.Equal("xhigh", switched["effort"]);
            Assert.Equal("extended", desktop.Result("model", new { model = "Sonnet 4.5", effort = "extended" })["effort"]);
            // With no model given, the effort applies to the current model, Sonnet 4.5.
            Assert.Equal("standard", desktop.Result("model", new { effort = "standard" })["effort"]);
            desktop.Result("model", new { model = "Haiku 4.5" });
            // Haiku 4.5 has no effort setting at all, so any effort is refused.
            Assert.Equal("当前 Claude 模型不支持思考强度设置", desktop.Error("model", new { effort = "high" }));
        }
    }

    [Fact]
    public void ToolsOpenSettingsAndActOnItsControls()
    {
        using (var desktop = new Desktop())
        {
            // The result is the page tree with Settings open; its root value is the document URL,
            // ending in the settings fragment.
            var tree = desktop.Result("tools.menu", new { title = "Settings…" });
            Assert.EndsWith("#settings/general", (string)tree["value"]);
            desktop.Result("tools.press", new { target = Target(tree, "Show thinking details") });
            // The targets are taken from the tree as it was before the press; they still hold
            // because toggling the checkbox adds or removes no element.
            tree = desktop.Result("tools.set", new { target = Target(tree, "Font size"), value = 20 });
            tree = desktop.Result("tools.set", new { target = Target(tree, "What should Claude call you?"), value = "Ada" });
            // title2 carries each control's value: the checkbox's true, the spinner's 20 and the
            // edit's text.
            Assert.Equal(new[] { "true", "20", "Ada" }, new[] { "Show thinking details", "Font size", "What should Claude call you?" }.Select(n => (string)Find(tree, n)["title2"]));
            // A path index with no element behind it makes the bridge refuse rather than act on
            // some other element.
            Assert.Equal("Claude 页面已变化，未执行操作，请刷新后再试", desktop.Error("tools.press", new { target = new { path = new[] { 0, 99 }, name = "x", role = "AXButton" } }));
            // A draft left in the editor keeps the desktop where it is.
            desktop.Result("tools.set", new { target = Target(tree, "Write your prompt to Claude"), value = "unsent" });
            Assert.Equal("Claude 有未发送草稿，请先处理后查看任务管理", desktop.Error("tools.begin"));
            Assert.Equal("Claude 桌面有未发送草稿，请先处理", desktop.Error("create"));
            Assert.Equal("不支持的 Claude 设置菜单", desktop.Error("tools.menu", new { title = "Other" }));
            // An unknown method gives an error naming it.
            Assert.Equal("不支持的 Claude 桌面操作：rename", desktop.Error("rename"));
        }
    }

    static List<Dictionary<string, object>> Messages(Dictionary<string, object> snapshot)
    {
        return ((ArrayList)snapshot["messages"]).Cast<Dictionary<string, object>>().ToList();
    }

    /// <summary>
    /// Depth-first: the node itself, then each child's subtree in order; null when no node has the
    /// title.
    /// </summary>
    static Dictionary<string, object> Find(Dictionary<string, object> node, string title)
    {
        if ((string)node["title"] == title) return node;
        return ((ArrayList)node["children"]).Cast<Dictionary<string, object>>().Select(c => Find(c, title)).FirstOrDefault(f => f != null);
    }

    /// <summary>The tools target of the element titled so: its child indexes from the root, name and role.</summary>
    static object Target(Dictionary<string, object> root, string title)
    {
        // At each level the walk steps into the first child whose subtree holds the title,
        // recording that child's index; if none does, FindIndex gives -1 and the indexing throws.
        var path = new List<int>();
        var node = root;
        while ((string)node["title"] != title)
        {
            var children = ((ArrayList)node["children"]).Cast<Dictionary<string, object>>().ToList();
            var index = children.FindIndex(c => Find(c, title) != null);
            path.Add(index);
            node = children[index];
        }
        return new { path = path, name = title, role = node["role"] };
    }
}

internal sealed class Desktop : IDisposable
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// A fresh folder per Desktop keeps each test's files and the bridge's working directory apart.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "desktop-" + Guid.NewGuid().ToString("N"));
    readonly Process window, bridge;
    int sequence;

    public Desktop()
    {
        Directory.CreateDirectory(Folder);
        window = Process.Start(new ProcessStartInfo(Path.Combine(Programs.Out, "claude")) { UseShellExecute = false });
        // The exe path is quoted so a path with spaces stays one argument to mono.
        bridge = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Programs.Out, "ClaudeDesktopBridge.exe") + "\"")
        { UseShellExecute = false, WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
        // Reading standard error asynchronously and discarding it keeps the bridge from blocking
        // when that pipe fills.
        bridge.ErrorDataReceived += (s, e) => { };
        bridge.BeginErrorReadLine();
        // Tray.Until is given the status call as its condition; the constructor fails with "no
        // Claude window" unless it reports true.
        Assert.True(Tray.Until(() => Call("status").ContainsKey("result")), "no Claude window");
    }

    public Dictionary<string, object> Call(string method, object parameters = null)
    {
        // Each request gets the next id, and params defaults to an empty object; @params is needed
        // because params is a C# keyword.
        bridge.StandardInput.WriteLine(Json.Serialize(new { id = ++sequence, method = method, @params = parameters ?? new { } }));
        var reply = Json.Deserialize<Dictionary<string, object>>(bridge.StandardOutput.ReadLine());
        // Replies are read in order, one per request, so each must carry the id just sent.
        Assert.Equal(sequence, reply["id"]);
        return reply;
    }

    public Dictionary<string, object> Result(string method, object parameters = null)
    {
        var reply = Call(method, parameters);
        Assert.True(reply.ContainsKey("result"), Json.Serialize(reply));
        return (Dictionary<string, object>)reply["result"];
    }

    public string Error(string method, object parameters = null)
    {
        var reply = Call(method, parameters);
        Assert.True(reply.ContainsKey("error"), Json.Serialize(reply));
        return (string)((Dictionary<string, object>)reply["error"])["message"];
    }

    /// <summary>
    /// Writes the file into this Desktop's folder and gives its full path, as the files of send
    /// take it.
    /// </summary>
    public string File(string name, string text)
    {
        var path = Path.Combine(Folder, name);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Sends text (and files) from the new-chat page and waits for the reply to end; gives the chat's id.</summary>
    public string Chat(string text, params string[] files)
    {
        var id = (string)Result("send", new { text = text, files = files })["id"];
        // The snapshot is given to Tray.Until as its condition, checking that the reply has
        // stopped running.
        Assert.True(Tray.Until(() => Result("snapshot", new { id = id })["running"].Equals(false)));
        return id;
    }

    public void Dispose()
    {
        // Closing standard input ends the requests; the bridge gets ten seconds to exit before it
        // is killed, then the window is killed and awaited before the folder is deleted.
        bridge.StandardInput.Close();
        if (!bridge.WaitForExit(10000)) bridge.Kill();
        window.Kill();
        window.WaitForExit();
        Directory.Delete(Folder, true);
    }
}
