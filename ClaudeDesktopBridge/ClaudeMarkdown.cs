/*
 * Converts a tree of role-tagged nodes into Markdown text. Render handles code, codeblock and grid
 * from the node's own text or subtree before any children are rendered. Every other role first
 * renders its children in order, concatenates them, and then wraps the result according to its
 * role. The inline flag passes down from listitem, strong, emphasis and link nodes so nested
 * groups do not add paragraph breaks. Block roles surround their output with blank lines.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;

internal static class ClaudeMarkdown
{
    /// <summary>
    /// Only heading reads level, only link reads href, and only codeblock reads language.
    /// </summary>
    internal class Node
    {
        public string role = "";
        public string text = "";
        public string href = "";
        public string language = "";
        public int level;
        public List<Node> children = new List<Node>();
    }

    /// <summary>
    /// Walks depth-first in pre-order, yielding each child before its own descendants; the starting
    /// node itself is excluded.
    /// </summary>
    static IEnumerable<Node> Descendants(Node node)
    {
        foreach (var child in node.children)
        {
            yield return child;
            foreach (var descendant in Descendants(child)) yield return descendant;
        }
    }

    internal static string Render(Node node, bool inline = false)
    {
        switch (node.role)
        {
            case "description": return node.text;
            case "code":
                int longest = 1;
                // The fence is one backtick longer than the longest backtick run in the text, with
                // a minimum of one, so text containing "``" gets a fence of three.
                foreach (Match m in Regex.Matches(node.text, "`+")) longest = Math.Max(longest, m.Length + 1);
                var fence = new string('`', longest);
                return fence + " " + node.text + " " + fence;
            case "codeblock":
                int blockLongest = 3;
                // Same rule as inline code, but never fewer than three backticks.
                foreach (Match m in Regex.Matches(node.text, "`+")) blockLongest = Math.Max(blockLongest, m.Length + 1);
                var blockFence = new string('`', blockLongest);
                return "\n\n" + blockFence + node.language + "\n" + node.text + "\n" + blockFence + "\n\n";
            case "grid":
                // Rows are found anywhere under the grid, but cells are taken only from each row's
                // direct children; pipes are escaped and newlines flattened so each row stays on
                // one line.
                var rows = Descendants(node)
                    .Where(n => n.role == "row")
                    .Select(row => row.children.Where(n => n.role == "gridcell" || n.role == "columnheader" || n.role == "rowheader")
                        .Select(n => Render(n, inline: true).Trim().Replace("|", "\\|").Replace("\n", " "))
                        .ToArray())
                    .ToArray();
                // A grid with no rows emits nothing.
                if (rows.Length == 0) return "";
                var lines = rows.Select(row => "| " + string.Join(" | ", row) + " |").ToList();
                // The separator goes after the first row, which becomes the header.
                lines.Insert(1, "| " + string.Join(" | ", rows[0].Select(cell => "---")) + " |");
                return "\n\n" + string.Join("\n", lines) + "\n\n";
        }
        var body = string.Concat(node.children.Select(child => Render(child,
            inline || node.role == "listitem" || node.role == "strong" || node.role == "emphasis" || node.role == "link")));
        switch (node.role)
        {
            case "strong":
            case "emphasis":
                var mark = node.role == "strong" ? "**" : "*";
                // The marker goes inside any surrounding whitespace, so " bold " becomes "
                // **bold** ".
                return Regex.Replace(body, @"^(\s*)([\s\S]*?)(\s*)$", match => match.Groups[1].Value + mark + match.Groups[2].Value + mark + match.Groups[3].Value);
            case "link": return "[" + body + "](" + node.href + ")";
            case "heading": return "\n\n" + new string('#', node.level) + " " + body.Trim() + "\n\n";
            case "listitem":
                var item = Regex.Replace(body.Trim(), @"^[•◦▪] ", "- ");
                // The indent equals the marker width, so continuation lines of "1. " items are
                // indented three spaces.
                var indent = Regex.Match(item, @"^(?:- |\d+[.)] )").Length;
                return item.Replace("\n", "\n" + new string(' ', indent)) + "\n";
            case "list": return "\n\n" + body + "\n\n";
            case "blockquote": return "\n\n> " + body.Trim().Replace("\n", "\n> ") + "\n\n";
            case "separator": return "\n\n---\n\n";
            // Blank lines are added only for a non-empty group that is not inline.
            case "group": return inline || body.Length == 0 ? body : "\n\n" + body + "\n\n";
            default: return body;
        }
    }
}
