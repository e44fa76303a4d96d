/*
 * Checks the Markdown that ClaudeMarkdown.Render makes from trees of Node values, built here by
 * two helpers. A leaf carries its text under the role "description", and inner nodes carry only a
 * role and children. Each test compares the exact rendered string, so it pins down which roles add
 * blank-line padding and which stay inline. It also covers how code fences grow with the text, how
 * grid headers are separated, how list markers and indents work, and where emphasis marks go.
 */
using Xunit;
using Node = ClaudeMarkdown.Node;

public class ClaudeMarkdownTests
{
    /// <summary>
    /// A leaf node; the role "description" carries only its text, which the tests below render
    /// unchanged inside their parents.
    /// </summary>
    static Node Text(string text) { return new Node { role = "description", text = text }; }
    /// <summary>
    /// Relies on Node creating its children list itself, since AddRange is called on it without a
    /// null check.
    /// </summary>
    static Node Of(string role, params Node[] children) { var node = new Node { role = role }; node.children.AddRange(children); return node; }

    [Fact]
    public void CodeFencesOutgrowTheBackticksInside()
    {
        // The inline fence must be longer than any run of backticks inside: "x" has none, so one
        // backtick with a space on each side is enough.
        Assert.Equal("` x `", ClaudeMarkdown.Render(new Node { role = "code", text = "x" }));
        // "a``b" holds a run of two backticks, so the fence grows to three.
        Assert.Equal("``` a``b ```", ClaudeMarkdown.Render(new Node { role = "code", text = "a``b" }));
        // A code block is set off by blank lines on both sides, and its language follows the
        // opening fence directly.
        Assert.Equal("\n\n```cs\nx\n```\n\n", ClaudeMarkdown.Render(new Node { role = "codeblock", text = "x", language = "cs" }));
        // The text is itself three backticks, so the block fence takes four.
        Assert.Equal("\n\n````\n```\n````\n\n", ClaudeMarkdown.Render(new Node { role = "codeblock", text = "```" }));
    }

    [Fact]
    public void GridGetsAHeaderSeparatorAfterItsFirstRow()
    {
        // The second header holds a pipe and the last cell holds a line break, so the expected
        // output tests both escaping and flattening.
        var grid = Of("grid", Of("row", Of("columnheader", Text("a")), Of("columnheader", Text("b|c"))), Of("row", Of("gridcell", Text("1")), Of("gridcell", Text("2\n3"))));
        // Only the first row is followed by the separator, with one "---" per column, here two.
        // The pipe is escaped as \| and the newline in "2\n3" becomes a space.
        Assert.Equal("\n\n| a | b\\|c |\n| --- | --- |\n| 1 | 2 3 |\n\n", ClaudeMarkdown.Render(grid));
        // A grid whose children are not rows renders as the empty string, with no padding.
        Assert.Equal("", ClaudeMarkdown.Render(Of("grid", Of("group"))));
    }

    [Fact]
    public void ListItemsTakeADashAndIndentTheirContinuation()
    {
        // The leading "• " bullet is replaced by "- ", and the next line is indented two spaces,
        // the width of "- ".
        Assert.Equal("- one\n  two\n", ClaudeMarkdown.Render(Of("listitem", Text("• one\ntwo"))));
        // A numbered marker "12. " is kept, so the continuation is indented four spaces to match
        // its width.
        Assert.Equal("12. a\n    b\n", ClaudeMarkdown.Render(Of("listitem", Text("12. a\nb"))));
        // The item's own trailing newline is followed by the list's blank-line padding, which
        // gives three newlines at the end.
        Assert.Equal("\n\n- a\n\n\n", ClaudeMarkdown.Render(Of("list", Of("listitem", Text("◦ a")))));
    }

    [Fact]
    public void StrongAndEmphasisMarksGoInsideWhitespace()
    {
        // The whitespace around " bold " stays outside the marks, because "** bold **" would not
        // read as bold.
        Assert.Equal(" **bold** ", ClaudeMarkdown.Render(Of("strong", Text(" bold "))));
        // The trailing newline is also moved outside the single asterisks.
        Assert.Equal("*it*\n", ClaudeMarkdown.Render(Of("emphasis", Text("it\n"))));
    }

    [Fact]
    public void GroupsAndHeadingsMakeTheirBlocks()
    {
        // An empty group renders to nothing at all, not to blank lines.
        Assert.Equal("", ClaudeMarkdown.Render(Of("group")));
        Assert.Equal("\n\nx\n\n", ClaudeMarkdown.Render(Of("group", Text("x"))));
        // With the second argument true, the same group renders as just its text, without the
        // surrounding blank lines.
        Assert.Equal("x", ClaudeMarkdown.Render(Of("group", Text("x")), true));
        // The level gives the number of '#' marks, and the heading text is trimmed of the spaces
        // around " Title ".
        Assert.Equal("\n\n## Title\n\n", ClaudeMarkdown.Render(new Node { role = "heading", level = 2, children = { Text(" Title ") } }));
    }
}
