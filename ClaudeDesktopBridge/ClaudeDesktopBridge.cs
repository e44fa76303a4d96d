/*
 * Runs a line-based JSON-RPC loop over stdin and stdout that drives the desktop chat app through
 * Windows UI Automation. Each request line carries an id, a method and params. Main uses
 * FindWindow to pin the app's single main window into the shared Window field, restores the window
 * if it is minimized, and hands the request to Handle, which dispatches to chat listing, reading,
 * sending, model and effort selection, file download or preview, and a generic control tree. Every
 * read of the UI takes a fresh cached snapshot of the whole window through WindowTree and
 * Document. After any action the code polls with Wait, which keeps re-reading until a condition
 * holds on the new tree. Results and errors go back as one JSON line per request, tagged with the
 * request id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using UIAutomationClient;

internal static class ClaudeDesktopBridge
{
    /// <summary>
    /// Raises the serializer's length limit to 16 MiB, so large snapshots of long chats and big
    /// control trees can still be serialized into one response line.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
    /// <summary>
    /// One automation client shared by every call. It is a COM object, and Main runs on an STA
    /// thread.
    /// </summary>
    private static readonly IUIAutomation UI = new CUIAutomationClass();
    /// <summary>
    /// Built once and passed to every ElementFromHandleBuildCache call, so all Cached* reads across
    /// the file come from a single snapshot taken per tree fetch.
    /// </summary>
    private static readonly IUIAutomationCacheRequest Cache = CreateCache();
    /// <summary>
    /// Set by FindWindow at the start of every request and then used by every tree fetch, posted
    /// message and minimize or restore call. It is zero until FindWindow succeeds.
    /// </summary>
    private static IntPtr Window;

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(WindowVisitor visitor, IntPtr parameter);

    /// <summary>
    /// Returning true from this callback tells EnumWindows to keep visiting further top-level
    /// windows.
    /// </summary>
    private delegate bool WindowVisitor(IntPtr window, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr window, StringBuilder text, int count);
    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(IntPtr window, int command);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    /// <summary>
    /// Numeric control type ids that are compared against CachedControlType. ToolRole and
    /// ToolControl also compare some raw ids that are not listed here.
    /// </summary>
    private static class ControlType
    {
        public const int Button = 50000;
        public const int Edit = 50004;
        public const int Hyperlink = 50005;
        public const int ListItem = 50007;
        public const int Menu = 50009;
        public const int Text = 50020;
        public const int Document = 50030;
    }

    private static IUIAutomationCacheRequest CreateCache()
    {
        IUIAutomationCacheRequest cache = UI.CreateCacheRequest();
        // Element plus descendants scope caches the entire subtree in one call, so
        // GetCachedChildren can walk it without further cross-process queries.
        cache.TreeScope = TreeScope.TreeScope_Element | TreeScope.TreeScope_Children | TreeScope.TreeScope_Descendants;
        // The raw view filter makes the cached tree include every element, not only content or
        // control elements, so recursive walks see the whole page.
        cache.TreeFilter = UI.RawViewCondition;
        // These are the properties that the Cached accessors and GetCachedPropertyValue read
        // elsewhere. A cached value can only be read if it was requested here.
        foreach (int property in new[] { 30003, 30005, 30008, 30010, 30011, 30022, UIA_PropertyIds.UIA_ValueValuePropertyId, 30101, 30102 })
            cache.AddProperty(property);
        return cache;
    }

    /// <summary>
    /// Each call returns a new snapshot. Elements from an older snapshot keep their old cached
    /// values, which is why callers re-fetch after every action instead of reusing earlier
    /// elements.
    /// </summary>
    private static IUIAutomationElement WindowTree()
    {
        return UI.ElementFromHandleBuildCache(Window, Cache);
    }

    /// <summary>
    /// PostMessage queues the two messages and returns at once. ExpandSubmenu therefore polls
    /// afterwards until the submenu element appears.
    /// </summary>
    private static void MenuRight()
    {
        PostMessage(Window, 0x0100, new IntPtr(39), new IntPtr(1));
        PostMessage(Window, 0x0101, new IntPtr(39), new IntPtr(unchecked((int)0xC0000001)));
    }

    private static string Name(IUIAutomationElement element) { return element.CachedName; }
    /// <summary>
    /// Reads a cached string property by id. Convert.ToString turns a missing value into an empty
    /// string, so comparisons such as Role(e) == "article" just fail instead of throwing.
    /// </summary>
    private static string Role(IUIAutomationElement element)
    {
        return Convert.ToString(element.GetCachedPropertyValue(30101));
    }

    /// <summary>
    /// For the Document element this value is the page URL, which ChatId, Open, History and Handle
    /// parse with Uri.
    /// </summary>
    private static string Value(IUIAutomationElement element)
    {
        // Edit controls are read live through the text pattern, so editor contents are current
        // even on an older snapshot. GetText(-1) returns the full text, and trailing line breaks
        // are trimmed.
        if (element.CachedControlType == ControlType.Edit)
        {
            IUIAutomationTextPattern text = (IUIAutomationTextPattern)element.GetCurrentPattern(UIA_PatternIds.UIA_TextPatternId);
            return text.DocumentRange.GetText(-1).TrimEnd('\r', '\n');
        }
        // For other controls the cached value is used, and anything that is not a string becomes
        // an empty string.
        object value = element.GetCachedPropertyValue(UIA_PropertyIds.UIA_ValueValuePropertyId);
        return value as string ?? "";
    }

    /// <summary>
    /// Returns every descendant of root, without root itself, in depth-first pre-order. ChatFiles
    /// and PreviewText depend on this document order when they look before or after a given
    /// element.
    /// </summary>
    private static List<IUIAutomationElement> Elements(IUIAutomationElement root)
    {
        List<IUIAutomationElement> result = new List<IUIAutomationElement>();
        Collect(root, result);
        return result;
    }

    /// <summary>
    /// Appends each child and then its whole subtree before moving to the next sibling. A null
    /// child array marks a leaf.
    /// </summary>
    private static void Collect(IUIAutomationElement root, List<IUIAutomationElement> result)
    {
        IUIAutomationElementArray children = root.GetCachedChildren();
        if (children == null) return;
        for (int index = 0; index < children.Length; index++)
        {
            IUIAutomationElement child = children.GetElement(index);
            result.Add(child);
            Collect(child, result);
        }
    }

    /// <summary>
    /// Lists visible top-level windows that belong to processes with the queried image name and
    /// whose title matches exactly. Hidden and secondary windows are ignored.
    /// </summary>
    private static IntPtr[] ClaudeWindows()
    {
        // The process ids are captured before enumeration. A process started after this point is
        // only seen on the next call.
        HashSet<int> processes = new HashSet<int>(Process.GetProcessesByName("claude").Select(p => p.Id));
        List<IntPtr> windows = new List<IntPtr>();
        EnumWindows(delegate(IntPtr window, IntPtr parameter)
        {
            uint processId;
            GetWindowThreadProcessId(window, out processId);
            if (processes.Contains((int)processId) && IsWindowVisible(window))
            {
                StringBuilder text = new StringBuilder(256);
                // The buffer holds 256 characters, so a longer title is cut off and cannot equal
                // the expected title.
                GetWindowText(window, text, text.Capacity);
                if (text.ToString() == "Claude") windows.Add(window);
            }
            return true;
        }, IntPtr.Zero);
        return windows.ToArray();
    }

    /// <summary>
    /// Leaves exactly one main window in Window or throws. It returns true only when it had to
    /// launch the app itself, which tells Main to wait for the UI to finish loading.
    /// </summary>
    private static bool FindWindow(bool launch)
    {
        IntPtr[] windows = ClaudeWindows();
        // The app is launched only when no window exists and the caller allows launching. An
        // existing window is never relaunched.
        bool launched = windows.Length == 0 && launch;
        if (launched)
        {
            // Opens the app through its URL scheme with shell execution, then polls every 100 ms
            // for up to 5 s until a matching window appears.
            Process.Start(new ProcessStartInfo("claude://") { UseShellExecute = true });
            Stopwatch timer = Stopwatch.StartNew();
            do
            {
                Thread.Sleep(100);
                windows = ClaudeWindows();
            } while (windows.Length == 0 && timer.ElapsedMilliseconds < 5000);
        }
        // Zero windows and more than one window are both errors, with different messages. When
        // nothing appeared after a launch, the message says the app was started but is not ready
        // yet.
        if (windows.Length != 1)
            throw new Exception(windows.Length == 0 ? (launched ? "已启动 Claude，主窗口尚未就绪，请稍后刷新" : "Claude 桌面未打开") : "请只保留一个 Claude 桌面主窗口");
        Window = windows[0];
        return launched;
    }

    /// <summary>
    /// Like Document, but throws when the chat web page is not loaded yet. Use it where an absent
    /// page is a user-facing error and not a reason to keep polling.
    /// </summary>
    private static IUIAutomationElement Root()
    {
        IUIAutomationElement document = Document();
        if (document == null) throw new Exception("Claude 桌面尚未加载聊天界面");
        return document;
    }

    /// <summary>
    /// Looks for the Document element whose URL starts with the app's web origin. It returns null
    /// while the page is missing, which keeps Wait polling. If two documents match, SingleOrDefault
    /// throws out of Wait.
    /// </summary>
    private static IUIAutomationElement Document()
    {
        IUIAutomationElement window = WindowTree();
        return Elements(window)
            .SingleOrDefault(e => e.CachedControlType == ControlType.Document && Value(e).StartsWith("https://claude.ai/"));
    }

    /// <summary>
    /// Single throws on zero or several matches, so a lookup fails instead of clicking an ambiguous
    /// button.
    /// </summary>
    private static IUIAutomationElement Button(IUIAutomationElement root, string name)
    {
        return Elements(root).Single(e => e.CachedControlType == ControlType.Button && Name(e) == name);
    }

    private static void Invoke(IUIAutomationElement element)
    {
        // The enabled check uses the cached value from the snapshot. The invoke pattern itself is
        // fetched from the live element.
        if (element.CachedIsEnabled == 0) throw new Exception("Claude 当前操作不可用：" + Name(element));
        IUIAutomationInvokePattern invoke = (IUIAutomationInvokePattern)element.GetCurrentPattern(UIA_PatternIds.UIA_InvokePatternId);
        invoke.Invoke();
    }

    /// <summary>
    /// Expands only from the collapsed state. Calling it on an already open menu leaves the menu
    /// open instead of toggling it shut.
    /// </summary>
    private static void ActivateMenu(IUIAutomationElement element)
    {
        IUIAutomationExpandCollapsePattern expand = (IUIAutomationExpandCollapsePattern)element.GetCurrentPattern(UIA_PatternIds.UIA_ExpandCollapsePatternId);
        if (expand.CurrentExpandCollapseState == ExpandCollapseState.ExpandCollapseState_Collapsed) expand.Expand();
    }

    /// <summary>
    /// Opens a submenu in three steps: expand the item, wait until a menuitem with the same name
    /// has keyboard focus, then post MenuRight and wait for a Menu element named like the item. It
    /// returns the tree in which that submenu exists.
    /// </summary>
    private static IUIAutomationElement ExpandSubmenu(IUIAutomationElement item, string action)
    {
        string expected = Name(item);
        ActivateMenu(item);
        Wait(delegate(IUIAutomationElement root)
        {
            return Elements(root).Any(e => Role(e) == "menuitem" && Name(e) == expected && e.CachedHasKeyboardFocus != 0);
        }, "定位" + action);
        // Posting this before focus is confirmed could send the keystroke to another element, so
        // it must stay after the first Wait.
        MenuRight();
        return Wait(delegate(IUIAutomationElement root)
        {
            return Elements(root).Any(e => e.CachedControlType == ControlType.Menu && Name(e) == expected);
        }, "展开" + action);
    }

    /// <summary>
    /// Runs only when Main found the window iconic. It reorders and shows the window, waits up to 2
    /// s for it to stop being iconic, then requires the document tree to be present.
    /// </summary>
    private static void BeginBackgroundOperation(bool minimized)
    {
        if (!minimized) return;
        const uint flags = 0x0001 | 0x0002 | 0x0010;
        SetWindowPos(Window, new IntPtr(1), 0, 0, 0, 0, flags);
        ShowWindowAsync(Window, 4);
        Stopwatch timer = Stopwatch.StartNew();
        while (IsIconic(Window) && timer.ElapsedMilliseconds < 2000) Thread.Sleep(25);
        // The always-true check still makes Wait poll until Document returns a tree, giving the
        // page up to 10 s to appear after the restore.
        Wait(e => true, "操作");
    }

    /// <summary>
    /// Reverses BeginBackgroundOperation by minimizing the window again and waiting up to 2 s for
    /// it to become iconic. It runs from Main's finally block, so its exception replaces any result
    /// or earlier error.
    /// </summary>
    private static void EndBackgroundOperation(bool minimized)
    {
        if (!minimized) return;
        ShowWindowAsync(Window, 6);
        Stopwatch timer = Stopwatch.StartNew();
        while (!IsIconic(Window) && timer.ElapsedMilliseconds < 2000) Thread.Sleep(25);
        if (!IsIconic(Window)) throw new Exception("Claude 操作已结束，但窗口未恢复最小化");
    }

    /// <summary>
    /// Polls every 100 ms for up to 10 s. Each pass fetches a fresh Document and returns the first
    /// tree on which ready holds. Exceptions from ready, such as those from RequireDestination,
    /// stop the wait at once. On timeout it throws, and the message says nothing is resent
    /// automatically.
    /// </summary>
    private static IUIAutomationElement Wait(Func<IUIAutomationElement, bool> ready, string action = "操作")
    {
        Stopwatch timer = Stopwatch.StartNew();
        while (timer.ElapsedMilliseconds < 10000)
        {
            IUIAutomationElement root = Document();
            if (root != null && ready(root)) return root;
            Thread.Sleep(100);
        }
        throw new Exception("Claude 桌面没有确认" + action + "，请查看电脑窗口；不会自动重发");
    }

    /// <summary>
    /// Returns the part of the URL path after "/chat/", or an empty string on any other page. For
    /// example, a path of /chat/1234 gives "1234", and /new gives "".
    /// </summary>
    private static string ChatId(IUIAutomationElement root)
    {
        string path = new Uri(Value(root)).AbsolutePath;
        return path.StartsWith("/chat/") ? path.Substring(6) : "";
    }

    /// <summary>
    /// An empty id stands for a new chat and skips the check. Otherwise any change of chat throws.
    /// send calls this inside its Wait predicates so that a switch of chat during the send aborts
    /// it.
    /// </summary>
    private static void RequireDestination(IUIAutomationElement root, string id)
    {
        if (id.Length > 0 && ChatId(root) != id) throw new Exception("Claude 当前会话已变化，请刷新确认发送结果；不会自动重发");
    }

    /// <summary>
    /// A visible "Stop response" button is what marks a reply in progress.
    /// </summary>
    private static bool Running(IUIAutomationElement root)
    {
        return Elements(root).Any(e => e.CachedControlType == ControlType.Button && Name(e) == "Stop response");
    }

    private static void Idle(IUIAutomationElement root)
    {
        if (Running(root)) throw new Exception("Claude 桌面正在回复，请先等待或停止回复");
    }

    /// <summary>
    /// Closes the file side panel if one is open, then waits until the panel region is gone, and
    /// returns the resulting tree. Without an open panel the current root is returned unchanged.
    /// </summary>
    private static IUIAutomationElement ChatRoot()
    {
        IUIAutomationElement root = Root();
        IUIAutomationElement sidePanel = Elements(root).SingleOrDefault(e => Role(e) == "region" && Name(e) == "Side panel");
        if (sidePanel == null) return root;
        Invoke(Button(sidePanel, "Close"));
        return Wait(e => !Elements(e).Any(element => Role(element) == "region" && Name(element) == "Side panel"), "收起文件预览");
    }

    /// <summary>
    /// Refuses while a reply is running. Unless the page is already at /chats, it clicks the
    /// sidebar's first "View all" button. It then waits until the path is /chats and a grid has
    /// rendered.
    /// </summary>
    private static IUIAutomationElement History()
    {
        IUIAutomationElement root = Root();
        Idle(root);
        if (new Uri(Value(root)).AbsolutePath != "/chats")
        {
            IUIAutomationElement sidebar = Elements(root).Single(e => Role(e) == "complementary" && Name(e) == "Sidebar");
            Invoke(Elements(sidebar).First(e => e.CachedControlType == ControlType.Button && Name(e) == "View all"));
        }
        return Wait(e => new Uri(Value(e)).AbsolutePath == "/chats" && Elements(e).Any(element => Role(element) == "grid"), "加载历史列表");
    }

    /// <summary>
    /// Returns chat ids, titles and sidebar dates from the history page, then navigates back. That
    /// is to the chat that was open, or to the new-chat page if none was.
    /// </summary>
    private static object ListChats()
    {
        IUIAutomationElement root = Root();
        string activeId = ChatId(root);
        // While a reply is running, it does not navigate at all and returns an empty list together
        // with the current snapshot.
        if (Running(root)) return new { items = new object[] { }, snapshot = Snapshot(root) };
        IUIAutomationElement history = History();
        Dictionary<string, Queue<long>> dates = RecentDates(history);
        // The id drops the leading "/chat/" from the link path. The timestamp dequeues the next
        // date recorded for the same title, so duplicate titles take dates in sidebar order.
        // Titles with no recorded date get 0. ToArray runs the Dequeue exactly once per link.
        var items = Elements(history).Where(e => e.CachedControlType == ControlType.Hyperlink && Value(e).StartsWith("https://claude.ai/chat/")).Select(e => new
        {
            id = new Uri(Value(e)).AbsolutePath.Substring(6),
            title = Name(e),
            timestamp = dates.ContainsKey(Name(e)) && dates[Name(e)].Count > 0 ? dates[Name(e)].Dequeue() : 0L
        }).ToArray();
        // Reopening by id returns to the original chat. With no chat open, clicking New and
        // waiting for /new restores the starting page instead.
        if (activeId.Length > 0) Open(activeId);
        else
        {
            Invoke(Button(history, "New"));
            Wait(e => new Uri(Value(e)).AbsolutePath == "/new", "返回新对话");
        }
        return new { items, snapshot = Snapshot(Root()) };
    }

    /// <summary>
    /// Walks the sidebar buttons in order. Date headers set the current day, and each later title
    /// button is queued under that day as local-midnight Unix milliseconds. Titles before the first
    /// header and the sidebar's own action buttons are skipped.
    /// </summary>
    private static Dictionary<string, Queue<long>> RecentDates(IUIAutomationElement root)
    {
        Dictionary<string, Queue<long>> queues = new Dictionary<string, Queue<long>>();
        long current = 0;
        IUIAutomationElement sidebar = Elements(root).Single(e => Role(e) == "complementary" && Name(e) == "Sidebar");
        foreach (IUIAutomationElement element in Elements(sidebar).Where(e => e.CachedControlType == ControlType.Button))
        {
            string name = Name(element);
            DateTime date;
            if (name == "Today") date = DateTime.Today;
            else if (name == "Yesterday") date = DateTime.Today.AddDays(-1);
            else if (DateTime.TryParseExact(name, new[] { "MMM d", "MMM d, yyyy", "MMMM d, yyyy" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date))
            {
                // Headers without a year are parsed into the current year. If that lands in the
                // future, one year is subtracted. On January 2, for example, "Dec 30" becomes
                // December 30 of the previous year.
                if (date > DateTime.Today) date = date.AddYears(-1);
            }
            else
            {
                // current <= 0 means no date header has been seen yet, so there is no date to
                // attach to this title.
                if (current <= 0 || name.StartsWith("More options for ") || name == "View all" || name == "Filter and group recents") continue;
                if (!queues.ContainsKey(name)) queues[name] = new Queue<long>();
                queues[name].Enqueue(current);
                continue;
            }
            // DateTimeOffset treats these dates as local, so the value is local midnight of that
            // day in milliseconds.
            current = new DateTimeOffset(date).ToUnixTimeMilliseconds();
        }
        return queues;
    }

    /// <summary>
    /// Navigates to a chat only when that cannot disturb the user. It refuses when a task form is
    /// open, closes settings first, and returns early if already on the target. It refuses on an
    /// unsent draft or any open dialog, then opens the chat through the URL scheme and waits for
    /// its editor.
    /// </summary>
    private static IUIAutomationElement Open(string id)
    {
        IUIAutomationElement root = Root();
        CheckTaskForm(root);
        if (new Uri(Value(root)).Fragment.StartsWith("#settings/"))
        {
            Invoke(Button(root, "Close"));
            root = Wait(e => !new Uri(Value(e)).Fragment.StartsWith("#settings/"), "关闭设置");
        }
        // An empty id never takes this shortcut. It then fails the Guid check below, so Open("")
        // always throws.
        if (ChatId(root) == id && id.Length > 0) return root;
        IUIAutomationElement editor = Elements(root).SingleOrDefault(e => e.CachedControlType == ControlType.Edit && Name(e) == "Write your prompt to Claude");
        if (editor != null && Value(editor).Trim().Length > 0) throw new Exception("Claude 桌面有未发送草稿，请先处理");
        if (Elements(root).Any(e => Role(e) == "dialog")) throw new Exception("Claude 当前有未关闭的对话框，请先完成或关闭");
        Guid guid;
        if (!Guid.TryParse(id, out guid)) throw new Exception("Claude 会话标识无效，请刷新列表");
        // The link uses the parsed GUID in its hyphenated "D" form, so only well-formed ids can
        // reach the shell.
        Process.Start(new ProcessStartInfo("claude://claude.ai/chat/" + guid.ToString("D")) { UseShellExecute = true });
        // The wait needs both the chat id in the URL and a rendered prompt editor, so callers get
        // a tree in which Editor succeeds.
        return Wait(e => ChatId(e) == id && Elements(e).Any(a => a.CachedControlType == ControlType.Edit && Name(a) == "Write your prompt to Claude"), "定位目标会话");
    }

    private static IUIAutomationElement Editor(IUIAutomationElement root)
    {
        return Elements(root).Single(e => e.CachedControlType == ControlType.Edit && Name(e) == "Write your prompt to Claude");
    }

    /// <summary>
    /// A form that has both a "Name" and an "Instructions" edit field is treated as an open task
    /// editor, and navigating away is refused.
    /// </summary>
    private static void CheckTaskForm(IUIAutomationElement root)
    {
        IUIAutomationElement[] editors = Elements(root).Where(e => e.CachedControlType == ControlType.Edit).ToArray();
        if (editors.Any(e => Name(e) == "Name") && editors.Any(e => Name(e) == "Instructions"))
            throw new Exception("Claude 有正在编辑的计划任务，请先保存或关闭");
    }

    /// <summary>
    /// SetValue replaces the whole editor content instead of appending. send checks beforehand that
    /// the editor is empty.
    /// </summary>
    private static void Type(IUIAutomationElement editor, string text)
    {
        IUIAutomationValuePattern value = (IUIAutomationValuePattern)editor.GetCurrentPattern(UIA_PatternIds.UIA_ValuePatternId);
        value.SetValue(text);
    }

    private static void TextContent(IUIAutomationElement node, List<string> parts)
    {
        string role = Role(node);
        int type = node.CachedControlType;
        if (role == "heading" || role == "status" || role == "toolbar" || type == ControlType.Button || type == ControlType.Edit) return;
        if (type == ControlType.ListItem)
        {
            parts.Add("• " + Name(node));
            return;
        }
        if (type == ControlType.Text)
        {
            if (Name(node).Length > 0) parts.Add(Name(node));
            return;
        }
        IUIAutomationElementArray children = node.GetCachedChildren();
        if (children == null) return;
        for (int i = 0; i < children.Length; i++) TextContent(children.GetElement(i), parts);
    }

    /// <summary>
    /// Converts an element subtree into the node tree that ClaudeMarkdown.Render consumes. Excluded
    /// activity blocks, the message heading, status, toolbar and time roles, buttons and edits all
    /// become empty nodes, so they contribute no text.
    /// </summary>
    private static ClaudeMarkdown.Node MarkdownNode(IUIAutomationElement node, IUIAutomationElement heading, IUIAutomationTextPattern document, List<IUIAutomationElement> excluded)
    {
        string role = Role(node);
        // CompareElements returns nonzero when two elements are the same, so this matches by
        // identity against excluded and heading.
        if (excluded.Any(e => UI.CompareElements(node, e) != 0) || UI.CompareElements(node, heading) != 0 || role == "status" || role == "toolbar" || role == "time" || node.CachedControlType == ControlType.Button || node.CachedControlType == ControlType.Edit) return new ClaudeMarkdown.Node();
        ClaudeMarkdown.Node result = new ClaudeMarkdown.Node { role = role, text = Name(node), href = node.CachedControlType == ControlType.Hyperlink ? Value(node) : "" };
        // A named group that has code descendants and a "Copy to clipboard" button is collapsed
        // into a single codeblock node and is not recursed into.
        if (role == "group" && Name(node).Length > 0)
        {
            List<IUIAutomationElement> children = Elements(node);
            IUIAutomationElement[] codes = children.Where(e => Role(e) == "code").ToArray();
            if (codes.Length > 0 && children.Any(e => e.CachedControlType == ControlType.Button && Name(e) == "Copy to clipboard"))
            {
                // The label shown before the first code element serves as the language when the
                // group itself is just called "Code".
                IUIAutomationElement header = children.TakeWhile(e => Role(e) != "code").FirstOrDefault(e => Role(e) == "description");
                result.role = "codeblock";
                result.language = Name(node) == "Code" ? (header == null ? "" : Name(header)) : Name(node);
                // Code text comes from the document's text range for each code element, not from
                // element names, so the original line breaks survive. Several code parts are
                // joined with newlines.
                result.text = string.Join("\n", codes.Select(e => document.RangeFromChild(e).GetText(-1)));
                return result;
            }
        }
        // The cached property holds semicolon-separated key=value pairs. For example "...;level=3"
        // gives level 3. int.Parse throws if a heading has no level entry.
        if (role == "heading") result.level = int.Parse(Regex.Match(Convert.ToString(node.GetCachedPropertyValue(30102)), "(?:^|;)level=(\\d+)").Groups[1].Value);
        if (role == "code")
        {
            // Inline code also takes its text from the text range and stops recursion here.
            result.text = document.RangeFromChild(node).GetText(-1);
            return result;
        }
        IUIAutomationElementArray childrenArray = node.GetCachedChildren();
        if (childrenArray != null)
            for (int index = 0; index < childrenArray.Length; index++)
                result.children.Add(MarkdownNode(childrenArray.GetElement(index), heading, document, excluded));
        return result;
    }

    private static string Markdown(IUIAutomationElement root, IUIAutomationElement article, IUIAutomationElement heading, List<IUIAutomationElement> excluded)
    {
        IUIAutomationTextPattern document = (IUIAutomationTextPattern)root.GetCurrentPattern(UIA_PatternIds.UIA_TextPatternId);
        return ClaudeMarkdown.Render(MarkdownNode(article, heading, document, excluded), false).Trim();
    }

    private static List<IUIAutomationElement> Children(IUIAutomationElement node)
    {
        IUIAutomationElementArray children = node.GetCachedChildren();
        List<IUIAutomationElement> result = new List<IUIAutomationElement>();
        if (children == null) return result;
        for (int index = 0; index < children.Length; index++) result.Add(children.GetElement(index));
        return result;
    }

    /// <summary>
    /// Matches disclosure buttons in a reply, such as collapsible activity steps. They must have an
    /// expand or collapse pattern and must not declare a popup. For example, a button carrying
    /// "haspopup=menu;" is rejected, while one with "haspopup=false" is accepted.
    /// </summary>
    private static bool ActivityButton(IUIAutomationElement node)
    {
        return node.CachedControlType == ControlType.Button && Name(node) != "More options" && node.GetCurrentPattern(UIA_PatternIds.UIA_ExpandCollapsePatternId) != null &&
            !Regex.IsMatch(Convert.ToString(node.GetCachedPropertyValue(30102)), "haspopup=(true|menu|dialog|listbox|tree|grid)(;|$)", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Text and button elements give their names. Anything else joins the non-empty text of its
    /// children with newlines.
    /// </summary>
    private static string ActivityText(IUIAutomationElement node)
    {
        if (node.CachedControlType == ControlType.Text) return Name(node);
        if (node.CachedControlType == ControlType.Button) return Name(node);
        return string.Join("\n", Children(node).Select(ActivityText).Where(s => s.Length > 0));
    }

    /// <summary>
    /// Finds activity blocks in document order. A child whose direct child is an activity button
    /// forms one block, and any other child is searched recursively. Each block adds an item to
    /// items and adds its elements to excluded so that Markdown leaves them out.
    /// </summary>
    private static void Activities(IUIAutomationElement node, string id, List<object> items, List<IUIAutomationElement> excluded, ref int sequence)
    {
        List<IUIAutomationElement> children = Children(node);
        for (int index = 0; index < children.Count; index++)
        {
            IUIAutomationElement child = children[index];
            // Only direct children are checked here. Deeper buttons are reached through the
            // recursive call below.
            IUIAutomationElement button = Children(child).FirstOrDefault(ActivityButton);
            if (button == null)
            {
                Activities(child, id, items, excluded, ref sequence);
                continue;
            }
            // The sequence number is taken before nested blocks are scanned, so a parent always
            // numbers lower than its nested blocks, all within one shared counter. Ids look like
            // "message-4:activity-0".
            int item = sequence++;
            string title = Name(button);
            List<IUIAutomationElement> suppressed = new List<IUIAutomationElement> { child };
            IUIAutomationElement detail = null;
            IUIAutomationExpandCollapsePattern expander = (IUIAutomationExpandCollapsePattern)button.GetCurrentPattern(UIA_PatternIds.UIA_ExpandCollapsePatternId);
            // For an expanded button, the sibling right after it is skipped as a repeated title
            // when its text equals the title. The sibling after that becomes the block's detail.
            if (expander.CurrentExpandCollapseState == ExpandCollapseState.ExpandCollapseState_Expanded && index + 1 < children.Count)
            {
                if (ActivityText(children[index + 1]) == title) suppressed.Add(children[++index]);
                if (index + 1 < children.Count) { detail = children[++index]; suppressed.Add(detail); }
            }
            List<IUIAutomationElement> nested = new List<IUIAutomationElement>();
            List<object> details = new List<object>();
            if (detail != null) Activities(detail, id, details, nested, ref sequence);
            // A detail that contains any ordinary button marks a tool call. Otherwise a block with
            // detail, or a title that starts with a thinking word, is "thinking". For example,
            // collapsed "Searched" gives tool, and expanded "Thought for 5s" with only text gives
            // thinking.
            bool tool = detail != null && Elements(detail).Any(e => e.CachedControlType == ControlType.Button && !ActivityButton(e));
            string type = tool ? "tool" : detail != null || Regex.IsMatch(title, "^(Thought|Thinking|思考)") ? "thinking" : "tool";
            // Nested blocks are reported as their own items, so their text is left out of the
            // parent's detail.
            string detailText = detail == null ? "" : string.Join("\n", Children(detail).Where(e => !nested.Any(n => UI.CompareElements(n, e) != 0)).Select(ActivityText).Where(s => s.Length > 0));
            items.Add(new { id = id + ":activity-" + item, type = type, title = title + (detail == null ? "" : "\n" + detailText), status = "completed" });
            // Nested items are added after their parent item, so the list stays in reading order.
            items.AddRange(details);
            excluded.AddRange(suppressed);
        }
    }

    /// <summary>
    /// Expands collapsed activity buttons in reply articles one at a time, re-reading the tree
    /// after each, until none remain. Content revealed by an expansion is therefore also expanded
    /// before Snapshot reads it.
    /// </summary>
    private static IUIAutomationElement ExpandActivities(IUIAutomationElement root)
    {
        while (true)
        {
            IUIAutomationElement collapsed = Elements(root)
                .Where(e => Role(e) == "article" && Elements(e).Any(h => Role(h) == "heading" && Name(h).StartsWith("Claude responded:")))
                .SelectMany(Elements)
                .FirstOrDefault(e => ActivityButton(e) && ((IUIAutomationExpandCollapsePattern)e.GetCurrentPattern(UIA_PatternIds.UIA_ExpandCollapsePatternId)).CurrentExpandCollapseState == ExpandCollapseState.ExpandCollapseState_Collapsed);
            if (collapsed == null) return root;
            string title = Name(collapsed);
            ((IUIAutomationExpandCollapsePattern)collapsed.GetCurrentPattern(UIA_PatternIds.UIA_ExpandCollapsePatternId)).Expand();
            // Waits until a button with the same title shows as expanded, then rescans from that
            // newer tree.
            root = Wait(delegate(IUIAutomationElement e)
            {
                return Elements(e).Any(n => Name(n) == title && ActivityButton(n) && ((IUIAutomationExpandCollapsePattern)n.GetCurrentPattern(UIA_PatternIds.UIA_ExpandCollapsePatternId)).CurrentExpandCollapseState == ExpandCollapseState.ExpandCollapseState_Expanded);
            }, "展开执行过程");
        }
    }

    /// <summary>
    /// One attachment found in a message. Its id is "desktop-file-" followed by its position in the
    /// list, so DownloadFile and PreviewFile find it again by rebuilding the list in the same
    /// order.
    /// </summary>
    private class ChatFile
    {
        public string id;
        public string name;
        public string kind;
        public IUIAutomationElement element;
        /// <summary>
        /// True for download cards, where element is the inner Download button and a save dialog is
        /// used. False for preview-only buttons, where element is the button itself.
        /// </summary>
        public bool download;

        public object Info() { return new { id = id, name = name, kind = kind, source = "desktop", download = download }; }
    }

    /// <summary>
    /// Activities runs here only to find the activity blocks. Those blocks and everything inside
    /// them are dropped before the remaining descendants are scanned for download cards and
    /// file-name buttons.
    /// </summary>
    private static List<ChatFile> ChatFiles(IUIAutomationElement article)
    {
        List<ChatFile> result = new List<ChatFile>();
        List<IUIAutomationElement> placeholders = new List<IUIAutomationElement>();
        List<object> activityItems = new List<object>();
        int sequence = 0;
        Activities(article, "", activityItems, placeholders, ref sequence);
        List<IUIAutomationElement> activity = placeholders.SelectMany(e => new[] { e }.Concat(Elements(e))).ToList();
        List<IUIAutomationElement> children = Elements(article)
            .Where(e => !activity.Any(a => UI.CompareElements(e, a) != 0)).ToList();
        foreach (IUIAutomationElement child in children)
        {
            string name = Name(child);
            bool download = name.StartsWith("Download ") && Elements(child).Any(e => e.CachedControlType == ControlType.Button && Name(e) == "Download");
            if (download)
            {
                // Removes the 9-character "Download " prefix from the name.
                name = name.Substring(9);
                int index = children.IndexOf(child);
                // A card name without an extension takes the nearest earlier text of 2 to 5
                // capital letters or digits as its type. For example, "report" preceded by "PDF"
                // becomes "report.pdf".
                IUIAutomationElement type = children.Take(index).LastOrDefault(e => e.CachedControlType == ControlType.Text && Regex.IsMatch(Name(e), "^[A-Z0-9]{2,5}$"));
                if (type != null && !Path.HasExtension(name)) name += "." + Name(type).ToLowerInvariant();
            }
            else if (child.CachedControlType != ControlType.Button || !Regex.IsMatch(name, @"^[^\r\n]+\.[A-Za-z0-9]{1,8}$") || name.StartsWith("Show message actions")) continue;
            // Buttons that are not cards qualify only when their name looks like a single-line
            // file name with a 1 to 8 character alphanumeric extension. The kind then comes from
            // that extension.
            string extension = Path.GetExtension(name).ToLowerInvariant();
            result.Add(new ChatFile
            {
                id = "desktop-file-" + result.Count,
                name = name,
                kind = Regex.IsMatch(extension, @"^\.(png|jpg|jpeg|webp|gif)$") ? "image" : Regex.IsMatch(extension, @"^\.(mp4|mov|m4v|webm|mkv|3gp)$") ? "video" : "file",
                element = download ? Button(child, "Download") : child,
                download = download
            });
        }
        return result;
    }

    /// <summary>
    /// Message item ids are built as "message-" plus the number in the article name's "Message N
    /// of" text. Single throws when no article or several articles match.
    /// </summary>
    private static IUIAutomationElement Article(IUIAutomationElement root, string itemId)
    {
        return Elements(root).Single(e => Role(e) == "article" && "message-" + Regex.Match(Name(e), @"Message (\d+) of").Groups[1].Value == itemId);
    }

    /// <summary>
    /// Saves an attachment through the app's own save dialog. It opens the chat, clicks the card's
    /// Download button, fills the file-name field with the target path, confirms, and waits up to
    /// 10 s for the file to exist.
    /// </summary>
    private static object DownloadFile(Dictionary<string, object> p)
    {
        IUIAutomationElement root = Open(Param(p, "id"));
        ChatFile file = ChatFiles(Article(root, Param(p, "itemId"))).Single(e => e.id == Param(p, "attachmentId"));
        if (!file.download) throw new Exception("此附件使用文字预览，桌面未提供原文件下载入口");
        Invoke(file.element);
        IUIAutomationElement save = null;
        Stopwatch timer = Stopwatch.StartNew();
        while (save == null && timer.ElapsedMilliseconds < 5000)
        {
            Thread.Sleep(50);
            // The save dialog's controls show up inside the main window's tree, so this polls
            // every 50 ms, for up to 5 s, for the edit field with this automation id.
            save = Elements(WindowTree()).SingleOrDefault(e => e.CachedAutomationId == "1001" && e.CachedControlType == ControlType.Edit);
        }
        if (save == null) throw new Exception("Claude 下载未出现保存窗口，未取得文件");
        string finalName = Path.GetFileName(file.name);
        // Forward slashes are converted and the directory is made absolute. For example, "C:/out"
        // and "a.pdf" give "C:\out\a.pdf". GetFileName drops any directory parts inside the
        // attachment name.
        string output = Path.Combine(Path.GetFullPath(Param(p, "directory").Replace('/', '\\')), finalName);
        ((IUIAutomationValuePattern)save.GetCurrentPattern(UIA_PatternIds.UIA_ValuePatternId)).SetValue(output);
        // Confirms the dialog through the button with this automation id.
        Invoke(Elements(WindowTree()).Single(e => e.CachedAutomationId == "1" && e.CachedControlType == ControlType.Button));
        timer.Restart();
        while (!File.Exists(output) && timer.ElapsedMilliseconds < 10000) Thread.Sleep(100);
        if (!File.Exists(output)) throw new Exception("Claude 文件尚未保存完成");
        return new { path = output, name = finalName };
    }

    /// <summary>
    /// Returns the open file preview. A single dialog takes priority. Otherwise it is the
    /// grandparent of the file-content element, and null means no preview is open. Several dialogs
    /// make SingleOrDefault throw.
    /// </summary>
    private static IUIAutomationElement FilePane(IUIAutomationElement root)
    {
        List<IUIAutomationElement> elements = Elements(root);
        IUIAutomationElement dialog = elements.SingleOrDefault(e => Role(e) == "dialog");
        if (dialog != null) return dialog;
        IUIAutomationElement article = elements.SingleOrDefault(e => e.CachedAutomationId == "wiggle-file-content");
        return article == null ? null : article.GetCachedParent().GetCachedParent();
    }

    /// <summary>
    /// Copies a preview's text through the clipboard and then restores the user's clipboard. Every
    /// format is saved first, the pane's Copy button is clicked, and the code waits up to 5 s for
    /// the clipboard sequence number to change before reading the text.
    /// </summary>
    private static string CopyFileText(IUIAutomationElement pane)
    {
        System.Windows.Forms.IDataObject originalData = System.Windows.Forms.Clipboard.GetDataObject();
        System.Windows.Forms.DataObject savedData = new System.Windows.Forms.DataObject();
        // Each format is copied into a new object, so the saved data remains available after the
        // clipboard changes.
        if (originalData != null) foreach (string format in originalData.GetFormats(false)) savedData.SetData(format, originalData.GetData(format, false));
        uint before = GetClipboardSequenceNumber();
        uint registered = before;
        try
        {
            Invoke(Button(pane, "Copy"));
            Stopwatch timer = Stopwatch.StartNew();
            // DoEvents keeps the STA thread's message loop running while it waits for the app to
            // write to the clipboard.
            while (GetClipboardSequenceNumber() == before && timer.ElapsedMilliseconds < 5000)
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(25);
            }
            registered = GetClipboardSequenceNumber();
            if (registered == before) throw new Exception("Claude 尚未返回文件内容");
            return System.Windows.Forms.Clipboard.GetText();
        }
        finally
        {
            // The clipboard is restored only if this copy changed it and nothing wrote to it
            // afterwards. An original empty clipboard is cleared instead. Passing true keeps the
            // restored data after the process exits.
            if (registered != before && GetClipboardSequenceNumber() == registered)
            {
                if (originalData == null) System.Windows.Forms.Clipboard.Clear();
                else System.Windows.Forms.Clipboard.SetDataObject(savedData, true);
            }
        }
    }

    /// <summary>
    /// Joins the text elements that follow the pane's first Close button. When there is no Close
    /// button, FindIndex returns -1 and every text element is used.
    /// </summary>
    private static string PreviewText(IUIAutomationElement pane)
    {
        List<IUIAutomationElement> elements = Elements(pane);
        int closeIndex = elements.FindIndex(e => e.CachedControlType == ControlType.Button && Name(e) == "Close");
        return string.Join("\n", elements.Skip(closeIndex + 1).Where(e => e.CachedControlType == ControlType.Text).Select(Name)).Trim();
    }

    /// <summary>
    /// Returns a file preview's name and text. An existing preview is reused only when one of its
    /// headings starts with the requested file's base name. Otherwise the preview is opened from
    /// the message, read, and closed again in finally.
    /// </summary>
    private static object PreviewFile(Dictionary<string, object> p)
    {
        IUIAutomationElement root = Open(Param(p, "id"));
        string name = Param(p, "name");
        IUIAutomationElement pane = FilePane(root);
        if (pane != null)
        {
            string expectedPrefix = Path.GetFileNameWithoutExtension(name);
            if (!Elements(pane).Any(e => Role(e) == "heading" && Name(e).StartsWith(expectedPrefix)))
                throw new Exception("请先关闭桌面当前文件预览");
        }
        // Only a preview opened by this call is closed afterwards. A preview the user already had
        // open is left as it was.
        bool opened = pane == null;
        if (opened)
        {
            IUIAutomationElement article = Article(root, Param(p, "itemId"));
            List<ChatFile> files = ChatFiles(article);
            ChatFile file = files.Single(e => e.id == Param(p, "attachmentId"));
            name = file.name;
            // Download cards open through a "View <base name>" toggle. Preview buttons are invoked
            // directly.
            if (file.download)
            {
                List<IUIAutomationElement> children = Elements(article);
                IUIAutomationElement expander = children.Single(e => Name(e) == "View " + Path.GetFileNameWithoutExtension(file.name));
                ((IUIAutomationTogglePattern)expander.GetCurrentPattern(UIA_PatternIds.UIA_TogglePatternId)).Toggle();
            }
            else
            {
                Invoke(file.element);
            }
            root = Wait(e => FilePane(e) != null, "打开文件预览");
        }
        try
        {
            // A Copy button means the full text is taken from the clipboard. Otherwise the code
            // waits until the visible preview text is non-empty and returns that text.
            IUIAutomationElement copy = Elements(FilePane(root)).SingleOrDefault(e => Name(e) == "Copy" && e.CachedControlType == ControlType.Button);
            if (copy != null) return new { name = name, text = CopyFileText(FilePane(root)) };
            root = Wait(e => FilePane(e) != null && PreviewText(FilePane(e)).Length > 0, "读取文件正文");
            return new { name = name, text = PreviewText(FilePane(root)) };
        }
        finally
        {
            if (opened)
            {
                Invoke(Button(FilePane(Root()), "Close"));
                Wait(e => FilePane(e) == null, "关闭文件预览");
            }
        }
    }

    /// <summary>
    /// Builds the chat state: messages in order with Markdown text and attachments, activity items
    /// placed before the reply they belong to, the chat id and title, the running flag, the model,
    /// the effort and any alert text.
    /// </summary>
    private static object Snapshot(IUIAutomationElement root)
    {
        List<IUIAutomationElement> elements = Elements(root);
        List<object> messages = new List<object>();
        foreach (IUIAutomationElement article in elements.Where(e => Role(e) == "article"))
        {
            List<IUIAutomationElement> children = Elements(article);
            IUIAutomationElement heading = children.FirstOrDefault(e => Role(e) == "heading");
            if (heading == null) continue;
            // A heading that starts with "You said:" marks a user message. Every other heading
            // counts as a reply.
            string role = Name(heading).StartsWith("You said:") ? "user" : "assistant";
            Match index = Regex.Match(Name(article), @"Message (\d+) of");
            // Throws instead of inventing ids, because message ids also locate articles in
            // Article.
            if (!index.Success) throw new Exception("Claude 消息编号结构已变化");
            string id = "message-" + index.Groups[1].Value;
            List<IUIAutomationElement> excluded = new List<IUIAutomationElement>();
            int sequence = 0;
            // Activity items are added to messages before the reply itself. excluded then keeps
            // them out of the reply's Markdown.
            if (role == "assistant") Activities(article, id, messages, excluded, ref sequence);
            messages.Add(new { id = id, role = role, text = Markdown(root, article, heading, excluded), attachments = ChatFiles(article).Select(file => file.Info()).ToArray() });
        }
        IUIAutomationElement picker = elements.FirstOrDefault(e => e.CachedControlType == ControlType.Button && Name(e).StartsWith("Model: "));
        IUIAutomationElement renameButton = elements.FirstOrDefault(e => e.CachedControlType == ControlType.Button && Name(e).EndsWith(", rename session"));
        string[] toasts = elements.Where(e => Role(e) == "alert").Select(Name).Where(v => v.Length > 0).ToArray();
        // The title is the rename button's name without its ", rename session" suffix, or a
        // default when no such button exists.
        return new
        {
            id = ChatId(root),
            title = renameButton == null ? "新对话" : Name(renameButton).Replace(", rename session", ""),
            messages = messages,
            running = Running(root),
            model = picker == null ? "" : CurrentModel(root),
            effort = CurrentEffort(root),
            toast = string.Join("\n", toasts)
        };
    }

    /// <summary>
    /// Strips the 7-character "Model: " prefix and any trailing effort word with its optional usage
    /// note. For example, "Model: X 2 High" gives "X 2". Single throws if no picker exists.
    /// </summary>
    private static string CurrentModel(IUIAutomationElement root)
    {
        IUIAutomationElement button = Elements(root).Single(e => e.CachedControlType == ControlType.Button && Name(e).StartsWith("Model: "));
        return Regex.Replace(Name(button).Substring(7), @" (Low|Medium|High|Extra|Max|Extended)(?: \d+× or more usage)?$", "");
    }

    /// <summary>
    /// Returns "" when there is no picker and "standard" when the picker name has no effort word.
    /// Otherwise it returns the effort key, so "Model: X Extra 2× or more usage" gives "xhigh".
    /// </summary>
    private static string CurrentEffort(IUIAutomationElement root)
    {
        IUIAutomationElement button = Elements(root).SingleOrDefault(e => e.CachedControlType == ControlType.Button && Name(e).StartsWith("Model: "));
        if (button == null) return "";
        Match match = Regex.Match(Name(button), @" (Low|Medium|High|Extra|Max|Extended)(?: \d+× or more usage)?$");
        if (!match.Success) return "standard";
        return EffortKey(match.Groups[1].Value);
    }

    /// <summary>
    /// Takes the first word in lowercase and renames "extra" to "xhigh". For example, "Extended
    /// thinking" gives "extended" and "Max" gives "max".
    /// </summary>
    private static string EffortKey(string name)
    {
        string value = name.Split(' ')[0].ToLowerInvariant();
        return value == "extra" ? "xhigh" : value;
    }

    /// <summary>
    /// Collapses the model picker if it is open, then waits until no Menu element remains anywhere,
    /// submenus included.
    /// </summary>
    private static void CloseModelMenu()
    {
        IUIAutomationElement root = Root();
        IUIAutomationElement picker = Elements(root).Single(e => e.CachedControlType == ControlType.Button && Name(e).StartsWith("Model: "));
        IUIAutomationExpandCollapsePattern expanded = (IUIAutomationExpandCollapsePattern)picker.GetCurrentPattern(UIA_PatternIds.UIA_ExpandCollapsePatternId);
        if (expanded.CurrentExpandCollapseState == ExpandCollapseState.ExpandCollapseState_Expanded) expanded.Collapse();
        Wait(e => !Elements(e).Any(a => a.CachedControlType == ControlType.Menu), "收起模型菜单");
    }

    /// <summary>
    /// Opens the model menu and its effort submenu and returns that submenu, which is left open for
    /// the caller to close with CloseModelMenu. Without an effort item it closes the menu itself
    /// and returns null.
    /// </summary>
    private static IUIAutomationElement EffortMenu()
    {
        IUIAutomationElement root = Root();
        ActivateMenu(Elements(root).Single(e => e.CachedControlType == ControlType.Button && Name(e).StartsWith("Model: ")));
        root = Wait(e => Elements(e).Any(a => a.CachedControlType == ControlType.Menu), "操作");
        IUIAutomationElement item = Elements(root).SingleOrDefault(e => Role(e) == "menuitem" && Name(e).StartsWith("Effort "));
        if (item == null)
        {
            CloseModelMenu();
            return null;
        }
        root = ExpandSubmenu(item, "思考强度菜单");
        return Elements(root).Single(e => e.CachedControlType == ControlType.Menu && Name(e).StartsWith("Effort "));
    }

    private static void SetEffort(string value)
    {
        IUIAutomationElement menu = EffortMenu();
        if (menu == null) throw new Exception("当前 Claude 模型不支持思考强度设置");
        // "standard" and "extended" share one checkbox, which is toggled only when its state
        // differs from the request. Other values select the enabled radio item with the same key,
        // and Single throws when none matches.
        if (value == "standard" || value == "extended")
        {
            IUIAutomationElement item = Elements(menu).Single(e => Role(e) == "menuitemcheckbox" && e.CachedIsEnabled != 0 && EffortKey(Name(e)) == "extended");
            IUIAutomationTogglePattern toggle = (IUIAutomationTogglePattern)item.GetCurrentPattern(UIA_PatternIds.UIA_TogglePatternId);
            if ((toggle.CurrentToggleState == ToggleState.ToggleState_On) != (value == "extended")) toggle.Toggle();
        }
        else
        {
            IUIAutomationElement item = Elements(menu).Single(e => Role(e) == "menuitemradio" && e.CachedIsEnabled != 0 && EffortKey(Name(e)) == value);
            ((IUIAutomationSelectionItemPattern)item.GetCurrentPattern(UIA_PatternIds.UIA_SelectionItemPatternId)).Select();
        }
        // Waits until the picker name reports the requested effort before closing the menu.
        Wait(e => CurrentEffort(e) == value, "设置思考强度 " + value);
        CloseModelMenu();
    }

    /// <summary>
    /// A menu item name carries a description after the model name. For example, "X 2 Most capable"
    /// gives "X 2".
    /// </summary>
    private static string ModelName(IUIAutomationElement element)
    {
        return Name(element).Split(new[] { " Most ", " Fastest ", " For " }, StringSplitOptions.None)[0];
    }

    /// <summary>
    /// Returns the parameter as a string, or "" when the key is missing or the value is null.
    /// </summary>
    private static string Param(Dictionary<string, object> p, string key)
    {
        object value;
        return p.TryGetValue(key, out value) ? Convert.ToString(value) : "";
    }

    /// <summary>
    /// Attaches files through the native open dialog. It opens the add menu, chooses the file
    /// option, waits up to 5 s for the file-name field, enters every path quoted and separated by
    /// spaces, and confirms. The call returns once every file name appears in the chat UI.
    /// </summary>
    private static void Attach(string[] files)
    {
        IUIAutomationElement root = Root();
        ActivateMenu(Button(root, "Add files, connectors, and more"));
        root = Wait(e => Elements(e).Any(a => Name(a) == "Add files or photos"), "操作");
        Invoke(Elements(root).Single(e => Name(e) == "Add files or photos"));
        IUIAutomationElement dialog = null;
        Stopwatch timer = Stopwatch.StartNew();
        while (dialog == null && timer.ElapsedMilliseconds < 5000)
        {
            Thread.Sleep(50);
            dialog = Elements(WindowTree()).SingleOrDefault(e => e.CachedAutomationId == "1148" && e.CachedControlType == ControlType.Edit);
        }
        if (dialog == null) throw new Exception("Claude 文件选择器尚未准备好");
        ((IUIAutomationValuePattern)dialog.GetCurrentPattern(UIA_PatternIds.UIA_ValuePatternId)).SetValue(string.Join(" ", files.Select(file => '"' + file + '"')));
        // The confirm button is matched by automation id together with a raw control type id.
        Invoke(Elements(WindowTree()).Single(e => e.CachedAutomationId == "1" && e.CachedControlType == 50031));
        // Matching is by base file name only, so ["C:\a.png", "D:\b.txt"] waits for elements whose
        // names contain "a.png" and "b.txt".
        Wait(e => files.All(file => Elements(e).Any(a => Name(a).Contains(Path.GetFileName(file)))), "操作");
    }

    /// <summary>
    /// Maps control types to the role strings used in tool trees. Buttons that act as comboboxes
    /// and list items that act as menu items are told apart by their web role. ToolTarget compares
    /// against this value, so ToolTree and ToolTarget must keep using the same mapping.
    /// </summary>
    private static string ToolRole(IUIAutomationElement element)
    {
        switch (element.CachedControlType)
        {
            case ControlType.Button: return Role(element) == "combobox" ? "AXComboBox" : "AXButton";
            case 50003: return "AXComboBox";
            case ControlType.Edit: return "AXTextArea";
            case ControlType.Hyperlink: return "AXLink";
            case ControlType.ListItem: return Role(element) == "menuitem" ? "AXMenuItem" : "AXGroup";
            case 50011: return "AXMenuItem";
            case 50012: return "AXLevelIndicator";
            case 50013: return "AXRadioButton";
            case 50002: return "AXCheckBox";
            case 50016: return "AXIncrementor";
            case ControlType.Text: return "AXStaticText";
            case ControlType.Document: return "AXWebArea";
            default: return "AXGroup";
        }
    }

    /// <summary>
    /// Serializes the cached subtree, with children in cached order. That order defines the index
    /// paths that ToolTarget later follows.
    /// </summary>
    private static object ToolTree(IUIAutomationElement element)
    {
        List<object> children = new List<object>();
        IUIAutomationElementArray childArray = element.GetCachedChildren();
        if (childArray != null) for (int index = 0; index < childArray.Length; index++) children.Add(ToolTree(childArray.GetElement(index)));
        // For two raw control types, title2 is a live property formatted with the invariant
        // culture. Everything else uses Value.
        string value = element.CachedControlType == 50012 || element.CachedControlType == 50016 ? Convert.ToString(element.GetCurrentPropertyValue(30047), System.Globalization.CultureInfo.InvariantCulture) : Value(element);
        IUIAutomationExpandCollapsePattern expand = element.GetCurrentPattern(UIA_PatternIds.UIA_ExpandCollapsePatternId) as IUIAutomationExpandCollapsePattern;
        // value is filled only for documents and links. expanded is null when the element has no
        // expand or collapse pattern.
        return new { title = Name(element), role = ToolRole(element), title2 = value, value = element.CachedControlType == ControlType.Document || element.CachedControlType == ControlType.Hyperlink ? value : "", expanded = expand == null ? (bool?)null : expand.CurrentExpandCollapseState == ExpandCollapseState.ExpandCollapseState_Expanded, children = children };
    }

    /// <summary>
    /// Follows target["path"] as child indexes from root, for example [0, 2, 5]. It acts only when
    /// the element at the end still has the expected name and role, so a changed page throws
    /// instead of acting on the wrong control.
    /// </summary>
    private static IUIAutomationElement ToolTarget(IUIAutomationElement root, Dictionary<string, object> target)
    {
        IUIAutomationElement element = root;
        foreach (object raw in (ArrayList)target["path"])
        {
            IUIAutomationElementArray children = element.GetCachedChildren();
            int index = Convert.ToInt32(raw);
            if (children == null || index >= children.Length) throw new Exception("Claude 页面已变化，未执行操作，请刷新后再试");
            element = children.GetElement(index);
        }
        if (Name(element) != (string)target["name"] || ToolRole(element) != (string)target["role"])
            throw new Exception("Claude 页面已变化，未执行操作，请刷新后再试");
        return element;
    }

    /// <summary>
    /// Serves the generic tool requests. "tools.menu" opens settings through the account button,
    /// "tools.begin" runs safety checks, and "tools.press" and "tools.set" act on one target. Every
    /// method returns the control tree.
    /// </summary>
    private static object ToolControl(string method, Dictionary<string, object> p, IUIAutomationElement root)
    {
        if (method == "tools.menu")
        {
            // The only menu title accepted is "Settings…".
            if (Param(p, "title") != "Settings…") throw new Exception("不支持的 Claude 设置菜单");
            // The account button is recognized by a name that ends in a space and a plan tier
            // word.
            IUIAutomationElement account = Elements(root).Single(e => e.CachedControlType == ControlType.Button && Regex.IsMatch(Name(e), " (Free|Pro|Max|Team|Enterprise)$"));
            ActivateMenu(account);
            root = Wait(e => Elements(e).Any(a => Role(a) == "menuitem" && Name(a) == "Settings"), "打开账号菜单");
            Invoke(Elements(root).Single(e => Role(e) == "menuitem" && Name(e) == "Settings"));
            root = Wait(e => new Uri(Value(e)).Fragment.StartsWith("#settings/"), "打开设置");
        }
        if (method == "tools.begin")
        {
            // Before tool browsing begins, it refuses when a task form is open, a reply is
            // running, or either prompt editor holds a draft.
            CheckTaskForm(root);
            Idle(root);
            if (Elements(root).Any(e => e.CachedControlType == ControlType.Edit && (Name(e) == "Prompt" || Name(e) == "Write your prompt to Claude") && Value(e).Trim().Length > 0))
                throw new Exception("Claude 有未发送草稿，请先处理后查看任务管理");
        }
        if (method == "tools.press" || method == "tools.set")
        {
            IUIAutomationElement element = ToolTarget(root, (Dictionary<string, object>)p["target"]);
            // Setting a value uses the range pattern with an invariant-culture number for one raw
            // control type, and the value pattern with a string for all others. Pressing selects,
            // opens a menu, toggles expansion, or falls back to Invoke, depending on what the
            // element supports.
            if (method == "tools.set" && element.CachedControlType == 50016)
                ((IUIAutomationRangeValuePattern)element.GetCurrentPattern(UIA_PatternIds.UIA_RangeValuePatternId)).SetValue(Convert.ToDouble(p["value"], System.Globalization.CultureInfo.InvariantCulture));
            else if (method == "tools.set") ((IUIAutomationValuePattern)element.GetCurrentPattern(UIA_PatternIds.UIA_ValuePatternId)).SetValue(Param(p, "value"));
            else if (element.CachedControlType == 50013 || element.CachedControlType == ControlType.ListItem) ((IUIAutomationSelectionItemPattern)element.GetCurrentPattern(UIA_PatternIds.UIA_SelectionItemPatternId)).Select();
            else if (element.CachedControlType == 50003 || Role(element) == "combobox" || Convert.ToString(element.GetCachedPropertyValue(30102)).Contains("haspopup=menu")) ActivateMenu(element);
            else if (element.GetCurrentPattern(UIA_PatternIds.UIA_ExpandCollapsePatternId) != null)
            {
                IUIAutomationExpandCollapsePattern expand = (IUIAutomationExpandCollapsePattern)element.GetCurrentPattern(UIA_PatternIds.UIA_ExpandCollapsePatternId);
                if (expand.CurrentExpandCollapseState == ExpandCollapseState.ExpandCollapseState_Collapsed) expand.Expand(); else expand.Collapse();
            }
            else Invoke(element);
            // The tree is re-read right after the action, without waiting for it to take effect.
            root = Root();
        }
        return ToolTree(root);
    }

    /// <summary>
    /// Checks the shared preconditions and dispatches a request by method name. Unknown methods
    /// throw.
    /// </summary>
    private static object Handle(string method, Dictionary<string, object> p)
    {
        IUIAutomationElement root = Root();
        // The window's cached enabled state is used to block requests while another window of the
        // app holds the UI.
        if (WindowTree().CachedIsEnabled == 0) throw new Exception("请先关闭 Claude 桌面的文件选择或其他弹窗，再刷新手机");
        if (new Uri(Value(root)).AbsolutePath.StartsWith("/login")) throw new Exception("请在电脑上的 Claude 桌面登录后刷新");
        if (method == "status")
        {
            // status still depends on Root, which throws when the page has no document. connected
            // is false only when the page has loaded but shows no "New" control.
            bool ready = Elements(root).Any(e => Name(e) == "New");
            return new { connected = ready, message = ready ? "Claude 桌面已连接" : "Claude 桌面尚未加载聊天界面" };
        }
        if (method.StartsWith("tools.")) return ToolControl(method, p, root);
        // For chat methods the side panel is closed first. Most of these branches then re-read the
        // tree themselves.
        if (new[] { "list", "read", "create", "send", "models", "model" }.Contains(method)) root = ChatRoot();
        if (method == "list") return ListChats();
        if (method == "attachment") return DownloadFile(p);
        if (method == "attachment.preview") return PreviewFile(p);
        // read opens the chat, expands every activity block, and returns its snapshot.
        if (method == "read") return Snapshot(ExpandActivities(Open(Param(p, "id"))));
        if (method == "snapshot")
        {
            string id = Param(p, "id");
            // snapshot never navigates. When an id is given, it throws if a different chat is
            // showing. An empty id skips the check.
            if (id.Length > 0 && ChatId(root) != id) throw new Exception("电脑已切换到其他会话；手机同步已暂停，请重新打开会话");
            return Snapshot(ExpandActivities(root));
        }
        if (method == "create")
        {
            root = Root();
            Idle(root);
            // Here any non-empty editor value, whitespace included, counts as a draft.
            if (Elements(root).Any(e => e.CachedControlType == ControlType.Edit && Name(e) == "Write your prompt to Claude" && Value(e).Length > 0)) throw new Exception("Claude 桌面有未发送草稿，请先处理");
            Invoke(Button(root, "New"));
            return Snapshot(Wait(e => new Uri(Value(e)).AbsolutePath == "/new", "操作"));
        }
        if (method == "send")
        {
            string id = Param(p, "id");
            IUIAutomationElement start = id.Length > 0 ? Open(id) : Root();
            Idle(start);
            // A send without an id must start from the new-chat page created earlier.
            if (id.Length == 0 && new Uri(Value(start)).AbsolutePath != "/new") throw new Exception("桌面已离开新会话，请重新创建会话");
            IUIAutomationElement current = Editor(start);
            if (Value(current).Trim().Length > 0) throw new Exception("Claude 桌面输入框已有草稿，请先处理后再发送");
            // Attachments are added before typing, and the tree is then re-read and the
            // destination checked again.
            if (p.ContainsKey("files")) Attach(((ArrayList)p["files"]).Cast<string>().ToArray());
            start = Root(); RequireDestination(start, id);
            Type(Editor(start), Param(p, "text"));
            // Waits until Send is enabled while the chat stays the same. RequireDestination throws
            // inside the predicate if the chat changes.
            IUIAutomationElement ready = Wait(e => { RequireDestination(e, id); return Elements(e).Any(a => Name(a) == "Send message" && a.CachedIsEnabled != 0); }, "操作");
            Invoke(Button(ready, "Send message"));
            // Completion means a chat id is present and the editor is empty. For a new chat, this
            // is the point where the URL moves from /new to /chat/<id>.
            return Snapshot(Wait(e => { RequireDestination(e, id); return ChatId(e).Length > 0 && Value(Editor(e)).Trim().Length == 0; }, "操作"));
        }
        if (method == "stop")
        {
            IUIAutomationElement current = Root();
            // Stops only when the chat showing is the requested one. An empty id matches only
            // pages that are not chats.
            if (ChatId(current) != Param(p, "id")) throw new Exception("桌面当前会话已变化，未停止其他会话");
            Invoke(Button(current, "Stop response"));
            return new { };
        }
        // "model" switches the model and then the effort. "models" lists the enabled models and
        // the effort options of the current one, then restores the previous model in finally if
        // the listing changed it.
        if (method == "models" || method == "model")
        {
            IUIAutomationElement targetRoot = method == "model" && Param(p, "id").Length > 0 ? Open(Param(p, "id")) : Root();
            Idle(targetRoot);
            string previous = CurrentModel(targetRoot), previousEffort = CurrentEffort(targetRoot);
            string requested = Param(p, "model");
            // When the requested model is empty or already active, only the effort is changed, and
            // the menu is never opened.
            if (method == "model" && (requested.Length == 0 || requested == previous))
            {
                string effortName = Param(p, "effort");
                if (effortName.Length > 0 && effortName != previousEffort) SetEffort(effortName);
                return Snapshot(Root());
            }
            try
            {
                IUIAutomationElement picker = Elements(targetRoot).Single(e => e.CachedControlType == ControlType.Button && Name(e).StartsWith("Model: "));
                ActivateMenu(picker);
                targetRoot = Wait(e => Elements(e).Any(a => a.CachedControlType == ControlType.Menu), "操作");
                IUIAutomationElement more = Elements(targetRoot).SingleOrDefault(e => Name(e) == "More models" && Role(e) == "menuitem");
                // Models listed under a "More models" submenu are collected only after that
                // submenu has been opened.
                if (more != null) targetRoot = ExpandSubmenu(more, "更多模型");
                IUIAutomationElement[] models = Elements(targetRoot).Where(e => Role(e) == "menuitemradio" && e.CachedIsEnabled != 0).ToArray();
                string[] names = models.Select(ModelName).ToArray();
                // A different requested model is selected by its short name. Otherwise the picker
                // is just collapsed.
                if (requested.Length > 0 && requested != previous)
                    ((IUIAutomationSelectionItemPattern)models.Single(e => ModelName(e) == requested).GetCurrentPattern(UIA_PatternIds.UIA_SelectionItemPatternId)).Select();
                else ((IUIAutomationExpandCollapsePattern)Elements(targetRoot).Single(e => e.CachedControlType == ControlType.Button && Name(e).StartsWith("Model: ")).GetCurrentPattern(UIA_PatternIds.UIA_ExpandCollapsePatternId)).Collapse();
                // With no model requested, the check holds at once.
                targetRoot = Wait(e => requested.Length == 0 || CurrentModel(e) == requested, "选择模型 " + requested);
                CloseModelMenu();
                targetRoot = Root();
                if (method == "model")
                {
                    string effortName = Param(p, "effort");
                    if (effortName.Length > 0 && effortName != CurrentEffort(targetRoot)) SetEffort(effortName);
                    return Snapshot(Root());
                }
                string selected = CurrentModel(targetRoot), selectedEffort = CurrentEffort(targetRoot);
                IUIAutomationElement menu = EffortMenu();
                // The effort values are the enabled radio keys. They are replaced by "standard"
                // and "extended" when the menu offers the extended checkbox instead.
                string[] values = menu == null ? new string[0] : Elements(menu).Where(e => Role(e) == "menuitemradio" && e.CachedIsEnabled != 0).Select(e => EffortKey(Name(e))).ToArray();
                if (menu != null)
                {
                    if (Elements(menu).Any(e => Role(e) == "menuitemcheckbox" && EffortKey(Name(e)) == "extended" && e.CachedIsEnabled != 0))
                        values = new[] { "standard", "extended" };
                }
                if (menu != null) CloseModelMenu();
                return models.Select((element, index) => new
                {
                    id = names[index],
                    name = names[index],
                    efforts = names[index] == selected ? values : new string[0],
                    effort = names[index] == selected ? selectedEffort : ""
                }).ToArray();
            }
            finally
            {
                CloseModelMenu();
                // If "models" changed the model, a nested "model" request restores both the
                // previous model and the previous effort.
                if (method == "models" && CurrentModel(Root()) != previous) Handle("model", new Dictionary<string, object> { { "model", previous }, { "effort", previousEffort } });
            }
        }
        throw new Exception("不支持的 Claude 桌面操作：" + method);
    }

    /// <summary>
    /// STAThread is required for the COM automation client and for the clipboard calls in
    /// CopyFileText.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        // UTF-8 without a byte-order mark is used in both directions, so each line is plain JSON.
        Console.InputEncoding = new UTF8Encoding(false);
        Console.OutputEncoding = new UTF8Encoding(false);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            object id = null;
            string method = "";
            bool minimized = false;
            try
            {
                Dictionary<string, object> request = Json.Deserialize<Dictionary<string, object>>(line);
                id = request["id"];
                method = (string)request["method"];
                Dictionary<string, object> p = (Dictionary<string, object>)request["params"];
                // Launching the app is allowed only for status with launch set to true, and for
                // list, read and create. Every other method throws when no window exists.
                bool launched = FindWindow((method == "status" && p.ContainsKey("launch") && (bool)p["launch"]) || method == "list" || method == "read" || method == "create");
                // status and snapshot run against a minimized window without restoring it. Other
                // methods restore the window and minimize it again afterwards.
                minimized = method != "status" && method != "snapshot" && IsIconic(Window);
                object result;
                try
                {
                    BeginBackgroundOperation(minimized);
                    // After a launch, waits until either the chat UI, marked by a "New" control,
                    // or the login page has loaded.
                    if (launched) Wait(e => Elements(e).Any(a => Name(a) == "New") || new Uri(Value(e)).AbsolutePath.StartsWith("/login"), "启动");
                    result = Handle(method, p);
                }
                finally { EndBackgroundOperation(minimized); }
                Console.WriteLine(Json.Serialize(new { id = id, result = result }));
            }
            catch (Exception error)
            {
                // The stack trace goes to stderr with the method name, while stdout receives only
                // the error message paired with the request id. The id stays null if parsing
                // failed before it was read.
                Console.Error.WriteLine(method + ": " + error.StackTrace);
                Console.WriteLine(Json.Serialize(new { id = id, error = new { message = error.Message } }));
            }
        }
    }
}
