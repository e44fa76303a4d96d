// Stand-in for the Claude desktop app's page, as UI Automation shows it (part of the stand-in for
// UI Automation, see CUIAutomationClass). The page lives in memory for the life of the process:
// the URL, the chats, the editor's draft, open menus and dialogs, model and effort. Build() makes
// a fresh element tree of it each time; what the elements' patterns do changes the page.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace UIAutomationClient
{
    internal sealed class Page
    {
        sealed class Chat
        {
            public readonly Guid Id = Guid.NewGuid();
            public string Title;
            public DateTime Date = DateTime.Today;
            public readonly List<Turn> Turns = new List<Turn>();
        }

        /// <summary>A prompt and Claude's reply to it, which runs for a moment unless stopped.</summary>
        sealed class Turn
        {
            public string Prompt;
            public List<KeyValuePair<string, string>> Files;
            public readonly DateTime Started = DateTime.Now;
            public bool Stopped, Expanded;
            /// <summary>
            /// A reply counts as running for a fixed three seconds after its turn is made, unless
            /// stopped; the real desktop app keeps a reply running until it is fully written.
            /// </summary>
            public bool Running { get { return !Stopped && DateTime.Now - Started < TimeSpan.FromSeconds(3); } }
        }

        // Model name, tagline, efforts ("radio" levels, "check" for extended thinking, or none); the
        // last ones sit under "More models".
        static readonly string[][] Models =
        {
            new[] { "Opus 4.1", "Most capable for complex work", "radio" },
            new[] { "Sonnet 4.5", "For everyday tasks", "check" },
            new[] { "Haiku 4.5", "Fastest for quick answers", "" },
            new[] { "Sonnet 3.7", "For legacy projects", "" },
        };
        const int MainModels = 3;
        static readonly string[] Levels = { "low", "medium", "high", "xhigh", "max" };
        static readonly string[] LevelNames = { "Low", "Medium", "High", "Extra high", "Max" };

        readonly List<Chat> chats = new List<Chat>();
        string path = "/new", fragment = "", draft = "", menu, dialog, dialogValue = "", saved = "", model = "Sonnet 4.5", effort = "standard", nickname = "";
        bool more, efforts, details;
        double fontSize = 16;
        List<KeyValuePair<string, string>> pending = new List<KeyValuePair<string, string>>();
        KeyValuePair<string, string>? preview;
        Turn panel;

        Chat Current { get { return chats.FirstOrDefault(c => path == "/chat/" + c.Id.ToString("D")); } }
        string Kind { get { return Models.First(m => m[0] == model)[2]; } }

        static Element Text(string text, string role = "description") { return new Element(Element.Text, text, role); }
        static Element Heading(string text) { return new Element(Element.Text, text, "heading") { Aria = "level=2" }; }
        static Element Group(string name = "", string role = "group") { return new Element(Element.Group, name, role); }
        static Element Button(string name, Action invoke, int type = Element.Button) { return new Element(type, name) { OnInvoke = invoke }; }

        /// <summary>A button that opens a menu: expanding and collapsing it sets which menu is open.</summary>
        Element MenuButton(string name, string which)
        {
            return new Element(Element.Button, name)
            {
                Aria = "haspopup=menu", Expanded = () => menu == which,
                OnExpand = open => { menu = open ? which : null; more = efforts = false; }
            };
        }

        Element Edit(string name, Func<string> value, Action<string> set, string id = "")
        {
            return new Element(Element.Edit, name) { AutomationId = id, Content = value, OnSetValue = set };
        }

        public Element Build()
        {
            var window = new Element(Element.Window, "Claude") { Enabled = dialog == null ? 1 : 0 };
            var document = new Element(Element.Document, "Claude") { Value = "https://claude.ai" + path + fragment, Content = () => "" };
            window.Add(document.Add(Sidebar()));
            if (menu == "account")
                document.Add(new Element(Element.Menu, "Account", "menu").Add(new Element(Element.MenuItem, "Settings", "menuitem") { OnInvoke = () => { fragment = "#settings/general"; menu = null; } }));
            if (path == "/chats")
            {
                var grid = Group("Chats", "grid");
                foreach (Chat chat in chats.OrderByDescending(c => c.Date))
                    grid.Add(Group("", "row").Add(new Element(Element.Hyperlink, chat.Title, "link") { Value = "https://claude.ai/chat/" + chat.Id.ToString("D"), OnInvoke = () => path = "/chat/" + chat.Id.ToString("D") }));
                document.Add(grid);
            }
            else
            {
                if (Current != null) document.Add(new Element(Element.Button, Current.Title + ", rename session"));
                if (Current != null) Messages(document, Current);
                Composer(document);
            }
            if (preview != null)
            {
                KeyValuePair<string, string> file = preview.Value;
                document.Add(Group(file.Key, "dialog").Add(Heading(file.Key), Button("Close", () => preview = null),
                    Button("Copy", () => System.Windows.Forms.Clipboard.SetText(file.Value))));
            }
            if (panel != null)
            {
                var content = Group().Add(Group().Add(FileContent(panel).Split('\n').Where(l => l.Length > 0).Select(l => Text(l)).ToArray()));
                content.Children[0].AutomationId = "wiggle-file-content";
                document.Add(Group("Side panel", "region").Add(Heading(FileName(panel) + ".md"), Button("Close", () => panel = null), content));
            }
            if (fragment.StartsWith("#settings/")) document.Add(Settings());
            if (dialog == "open")
                window.Add(new Element(Element.Pane, "Open").Add(Edit("File name:", () => dialogValue, v => dialogValue = v, "1148"),
                    new Element(Element.SplitButton, "Open") { AutomationId = "1", OnInvoke = AddFiles }, Cancel()));
            if (dialog == "save")
                window.Add(new Element(Element.Pane, "Save As").Add(Edit("File name:", () => dialogValue, v => dialogValue = v, "1001"),
                    new Element(Element.Button, "Save") { AutomationId = "1", OnInvoke = () => { File.WriteAllText(dialogValue, saved); dialog = null; } }, Cancel()));
            return window;
        }

        Element Cancel() { return new Element(Element.Button, "Cancel") { AutomationId = "2", OnInvoke = () => dialog = null }; }

        Element Sidebar()
        {
            var sidebar = Group("Sidebar", "complementary").Add(Button("New", () => { path = "/new"; fragment = ""; }), Button("View all", () => path = "/chats"), MenuButton("Pocket User Pro", "account"));
            foreach (IGrouping<DateTime, Chat> day in chats.OrderByDescending(c => c.Date).GroupBy(c => c.Date))
            {
                string header = day.Key == DateTime.Today ? "Today" : day.Key == DateTime.Today.AddDays(-1) ? "Yesterday" : day.Key.ToString("MMM d", CultureInfo.InvariantCulture);
                sidebar.Add(new Element(Element.Button, header));
                foreach (Chat chat in day) sidebar.Add(Button(chat.Title, () => path = "/chat/" + chat.Id.ToString("D")));
            }
            return sidebar;
        }

        void Messages(Element document, Chat chat)
        {
            int total = chat.Turns.Count * 2, number = 0;
            foreach (Turn turn in chat.Turns)
            {
                var user = Group("Message " + ++number + " of " + total, "article").Add(Heading("You said: " + turn.Prompt), Group().Add(Text(turn.Prompt)));
                foreach (KeyValuePair<string, string> file in turn.Files) user.Add(Button(file.Key, () => preview = file));
                string stem = "reply-" + ++number;
                // The reply is only the prompt quoted back, with a thought that counts words and
                // characters, not text written by a model as in the real app.
                var article = Group("Message " + number + " of " + total, "article").Add(Heading("Claude responded: " + Summary(turn.Prompt)),
                    Group().Add(new Element(Element.Button, "Thought about " + Summary(turn.Prompt)) { Expanded = () => turn.Expanded, OnExpand = open => turn.Expanded = open }));
                if (turn.Expanded) article.Add(Group().Add(Text("The message has " + Regex.Matches(turn.Prompt, @"\S+").Count + " words and " + turn.Prompt.Length + " characters.")));
                article.Add(Group().Add(Text("Here is your message, quoted:")));
                if (!turn.Running && !turn.Stopped)
                    article.Add(Group("text").Add(Text(turn.Prompt, "code"), Button("Copy to clipboard", () => System.Windows.Forms.Clipboard.SetText(turn.Prompt))),
                        Text("MD"), Group("Download " + stem).Add(new Element(Element.Button, "View " + stem) { Toggled = () => panel == turn, OnToggle = () => panel = panel == turn ? null : turn },
                            Button("Download", () => { dialog = "save"; dialogValue = stem + ".md"; saved = FileContent(turn); })));
                document.Add(user, article);
            }
        }

        static string Summary(string prompt) { string line = prompt.Split('\n')[0]; return line.Length > 40 ? line.Substring(0, 40) : line; }
        string FileName(Turn turn) { Chat chat = chats.First(c => c.Turns.Contains(turn)); return "reply-" + (chat.Turns.IndexOf(turn) * 2 + 2); }
        string FileContent(Turn turn) { return "# " + Summary(turn.Prompt) + "\n\n" + turn.Prompt + "\n"; }

        void Composer(Element document)
        {
            foreach (KeyValuePair<string, string> file in pending) document.Add(new Element(Element.Button, file.Key));
            document.Add(Edit("Write your prompt to Claude", () => draft, v => draft = v), MenuButton("Add files, connectors, and more", "add"));
            if (menu == "add")
                document.Add(new Element(Element.Menu, "Add", "menu").Add(new Element(Element.MenuItem, "Add files or photos", "menuitem") { OnInvoke = () => { menu = null; dialog = "open"; dialogValue = ""; } }));
            string word = effort == "xhigh" ? "Extra" : effort == "standard" || effort == "" ? "" : char.ToUpperInvariant(effort[0]) + effort.Substring(1);
            document.Add(MenuButton("Model: " + model + (word.Length > 0 ? " " + word : ""), "model"));
            if (menu == "model") document.Add(ModelMenu());
            Turn last = Current == null ? null : Current.Turns.LastOrDefault();
            if (last != null && last.Running) document.Add(Button("Stop response", () => last.Stopped = true));
            else document.Add(new Element(Element.Button, "Send message") { Enabled = draft.Trim().Length > 0 ? 1 : 0, OnInvoke = Send });
        }

        Element ModelMenu()
        {
            var list = new Element(Element.Menu, "Model", "menu");
            Func<string[], Element> radio = m => new Element(Element.MenuItem, m[0] + " " + m[1], "menuitemradio")
            {
                OnSelect = () => { model = m[0]; effort = m[2] == "radio" ? "high" : m[2] == "check" ? "standard" : ""; menu = null; more = efforts = false; }
            };
            list.Add(Models.Take(MainModels).Select(radio).ToArray());
            list.Add(new Element(Element.MenuItem, "More models", "menuitem") { Focus = more ? 1 : 0, Expanded = () => more, OnExpand = open => { more = open; efforts = false; } });
            if (more) list.Add(new Element(Element.Menu, "More models", "menu").Add(Models.Skip(MainModels).Select(radio).ToArray()));
            if (Kind == "") return list;
            string name = "Effort " + (Kind == "check" ? (effort == "extended" ? "Extended thinking" : "Standard") : LevelNames[Array.IndexOf(Levels, effort)]);
            list.Add(new Element(Element.MenuItem, name, "menuitem") { Focus = efforts ? 1 : 0, Expanded = () => efforts, OnExpand = open => { efforts = open; more = false; } });
            if (!efforts) return list;
            var submenu = new Element(Element.Menu, name, "menu");
            if (Kind == "check")
                submenu.Add(new Element(Element.MenuItem, "Extended thinking", "menuitemcheckbox") { Toggled = () => effort == "extended", OnToggle = () => effort = effort == "extended" ? "standard" : "extended" });
            else
                for (int i = 0; i < Levels.Length; i++) { string level = Levels[i]; submenu.Add(new Element(Element.MenuItem, LevelNames[i], "menuitemradio") { OnSelect = () => effort = level }); }
            return list.Add(submenu);
        }

        Element Settings()
        {
            return Group("Settings", "region").Add(Heading("Settings"), Button("Close", () => fragment = ""),
                new Element(Element.CheckBox, "Show thinking details") { Value = details ? "true" : "false", Toggled = () => details, OnToggle = () => details = !details, OnInvoke = () => details = !details },
                Edit("What should Claude call you?", () => nickname, v => nickname = v),
                new Element(Element.Spinner, "Font size") { Range = () => fontSize, OnSetRange = v => fontSize = Math.Max(10, Math.Min(24, v)) });
        }

        void AddFiles()
        {
            // Only names in double quotes are read; the Windows Open dialog also takes a single
            // unquoted name.
            foreach (Match file in Regex.Matches(dialogValue, "\"([^\"]+)\""))
                pending.Add(new KeyValuePair<string, string>(Path.GetFileName(file.Groups[1].Value), File.ReadAllText(file.Groups[1].Value)));
            dialog = null;
        }

        void Send()
        {
            if (draft.Trim().Length == 0) return;
            Chat chat = Current;
            if (chat == null)
            {
                chat = new Chat { Title = Summary(draft) };
                chats.Add(chat);
                path = "/chat/" + chat.Id.ToString("D");
            }
            chat.Turns.Add(new Turn { Prompt = draft, Files = pending });
            draft = "";
            pending = new List<KeyValuePair<string, string>>();
        }
    }
}
