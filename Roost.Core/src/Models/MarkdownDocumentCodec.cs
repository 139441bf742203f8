/*
 * Converts Markdown text into a RichTextDocument of flat blocks and styled runs, and also offers a
 * quick test of whether text looks like Markdown. Parse runs Markdig with one shared pipeline,
 * then AppendBlock walks the top-level syntax tree, flattening quotes and lists into sibling
 * blocks whose nesting survives only as IndentLevel. Inline content goes through InlineRuns and
 * AppendInline, which carry bold, italic, strikethrough, code and link state down the inline tree
 * and emit one run per text leaf through AddRun. Link targets are kept only when
 * SafeLinkProtocols.IsSafe accepts them.
 */
using Markdig;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Roost.Core.Models;

public static class MarkdownDocumentCodec
{
    /// <summary>
    /// Built once and shared by every Parse call. Task lists must be enabled for AppendListItem to
    /// see TaskList inlines, and strikethrough is the only emphasis extra, so '~' delimiters reach
    /// AppendInline.
    /// </summary>
    static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseTaskLists()
        .UseEmphasisExtras(Markdig.Extensions.EmphasisExtras.EmphasisExtraOptions.Strikethrough)
        .Build();

    public static RichTextDocument Parse(string markdown)
    {
        // A null input is parsed as empty text.
        var parsed = Markdig.Markdown.Parse(markdown ?? string.Empty, Pipeline);
        var blocks = new List<RichTextBlock>();
        foreach (var block in parsed)
            AppendBlock(block, blocks, 0);

        // Empty or blank Markdown yields no blocks, so one default block is added and callers
        // always receive at least one.
        if (blocks.Count == 0)
            blocks.Add(new RichTextBlock());

        return new RichTextDocument { Blocks = blocks };
    }

    /// <summary>
    /// Returns true as soon as any single line, after leading whitespace is removed, starts like a
    /// heading, a task-list item, a code fence or a quote. Null, empty or blank text is false.
    /// </summary>
    public static bool LooksLikeMarkdown(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        int score = 0;
        foreach (var rawLine in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var line = rawLine.TrimStart();
            // A heading needs a space after the hashes: "## Title" counts, "#tag" does not.
            if (line.StartsWith('#') && line.TrimStart('#').StartsWith(' ')) score++;
            else if (IsTaskListLine(line)) score++;
            else if (line.StartsWith("```", StringComparison.Ordinal)) score++;
            else if (line.StartsWith("> ", StringComparison.Ordinal)) score++;
            if (score >= 1) return true;
        }

        return false;
    }

    /// <summary>
    /// Only dash or star bullets with an empty, x or X box and a trailing space count; numbered
    /// task items are not recognized.
    /// </summary>
    static bool IsTaskListLine(string line)
    {
        foreach (var prefix in new[] { "- [ ] ", "- [x] ", "- [X] ", "* [ ] ", "* [x] ", "* [X] " })
        {
            if (line.StartsWith(prefix, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Adds the blocks for one Markdig block, recursing into quotes and list children; indentLevel
    /// is the list nesting depth given to every block added here.
    /// </summary>
    static void AppendBlock(Markdig.Syntax.Block block, List<RichTextBlock> blocks, int indentLevel)
    {
        switch (block)
        {
            case HeadingBlock heading:
                blocks.Add(new RichTextBlock
                {
                    Type = "heading",
                    Style = HeadingStyleFor(heading.Level),
                    IndentLevel = indentLevel,
                    Runs = InlineRuns(heading.Inline)
                });
                break;
            case ParagraphBlock paragraph:
                blocks.Add(new RichTextBlock
                {
                    Type = "paragraph",
                    IndentLevel = indentLevel,
                    Runs = InlineRuns(paragraph.Inline)
                });
                break;
            case ThematicBreakBlock:
                blocks.Add(new RichTextBlock { Type = "divider", IndentLevel = indentLevel });
                break;
            case QuoteBlock quote:
                // Quote paragraphs become blockQuote blocks; any other child, such as a heading or
                // list, is handled as if outside the quote at the same indent, so it loses the
                // quote marking.
                foreach (var child in quote)
                {
                    if (child is ParagraphBlock paragraph)
                        blocks.Add(new RichTextBlock
                        {
                            Type = "blockQuote",
                            IndentLevel = indentLevel,
                            Runs = InlineRuns(paragraph.Inline)
                        });
                    else
                        AppendBlock(child, blocks, indentLevel);
                }
                break;
            // Must precede the CodeBlock case because a fenced block is also a CodeBlock; its info
            // string becomes the language payload unless blank.
            case FencedCodeBlock code:
                blocks.Add(new RichTextBlock
                {
                    Type = "codeBlock",
                    IndentLevel = indentLevel,
                    Payload = string.IsNullOrWhiteSpace(code.Info) ? null : new() { Language = code.Info },
                    Runs = [new RichTextRun { Text = CodeBlockText(code) }]
                });
                break;
            case CodeBlock code:
                blocks.Add(new RichTextBlock
                {
                    Type = "codeBlock",
                    IndentLevel = indentLevel,
                    Runs = [new RichTextRun { Text = CodeBlockText(code) }]
                });
                break;
            case ListBlock list:
                foreach (var item in list.Cast<ListItemBlock>())
                    AppendListItem(item, list.IsOrdered, blocks, indentLevel);
                break;
            // Other leaf blocks keep their raw source lines as an untyped block; blank ones and
            // unmatched container blocks add nothing.
            default:
                var fallback = (block as LeafBlock)?.Lines.ToString();
                if (!string.IsNullOrWhiteSpace(fallback))
                    blocks.Add(new RichTextBlock
                    {
                        IndentLevel = indentLevel,
                        Runs = [new RichTextRun { Text = fallback }]
                    });
                break;
        }
    }

    /// <summary>
    /// Emits the item's own block first, then its remaining children one level deeper, so "- a"
    /// with a nested "- b" gives a at indent 0 and b at indent 1.
    /// </summary>
    static void AppendListItem(ListItemBlock item, bool isOrdered, List<RichTextBlock> blocks, int indentLevel)
    {
        bool isChecklist = false;
        bool isChecked = false;
        var runs = new List<RichTextRun>();
        var children = new List<Markdig.Syntax.Block>();

        foreach (var child in item)
        {
            // A paragraph supplies the item's text only while no runs and no other children have
            // been collected; later blocks become nested children.
            if (child is ParagraphBlock paragraph && runs.Count == 0 && children.Count == 0)
            {
                if (paragraph.Inline?.FirstChild is TaskList task)
                {
                    isChecklist = true;
                    isChecked = task.Checked;
                    // The checkbox inline is skipped and the following text starts with the
                    // separating space, so "- [x] Buy milk" yields "Buy milk" once that space is
                    // trimmed.
                    runs = InlineRuns(task.NextSibling);
                    if (runs.Count > 0 && runs[0].Text.StartsWith(' '))
                        runs[0].Text = runs[0].Text[1..];
                }
                else
                {
                    runs = InlineRuns(paragraph.Inline);
                }
            }
            else
            {
                children.Add(child);
            }
        }

        // Checklist wins over ordered or bulleted; an item without text gets one empty run.
        blocks.Add(new RichTextBlock
        {
            Type = isChecklist ? "checklistItem" : isOrdered ? "numberedListItem" : "bulletedListItem",
            IsChecked = isChecked,
            IndentLevel = indentLevel,
            Runs = runs.Count == 0 ? [new RichTextRun()] : runs
        });

        foreach (var child in children)
            AppendBlock(child, blocks, indentLevel + 1);
    }

    /// <summary>
    /// Joins the lines with \n only, so the text has no trailing newline.
    /// </summary>
    static string CodeBlockText(CodeBlock code)
    {
        var lines = new List<string>();
        for (int i = 0; i < code.Lines.Count; i++)
            lines.Add(code.Lines.Lines[i].ToString());
        return string.Join('\n', lines);
    }

    /// <summary>
    /// Levels 1 to 5 map directly; any other level falls to heading6.
    /// </summary>
    static string HeadingStyleFor(int level) => level switch
    {
        1 => "heading1",
        2 => "heading2",
        3 => "heading3",
        4 => "heading4",
        5 => "heading5",
        _ => "heading6"
    };

    /// <summary>
    /// Walks the sibling chain from firstInline with all formatting off; a null start gives an
    /// empty list.
    /// </summary>
    static List<RichTextRun> InlineRuns(Inline? firstInline)
    {
        var runs = new List<RichTextRun>();
        for (var inline = firstInline; inline is not null; inline = inline.NextSibling)
            AppendInline(inline, runs, false, false, false, false, null);
        return runs;
    }

    /// <summary>
    /// Formatting is inherited: each container passes its flags plus its own to its children, so in
    /// "**_x_**" the outer two-delimiter emphasis sets bold, the inner single one sets italic, and
    /// x gets both. Inline kinds not listed, such as the task checkbox, emit nothing.
    /// </summary>
    static void AppendInline(Inline inline, List<RichTextRun> runs, bool bold, bool italic, bool strikethrough, bool code, string? link)
    {
        switch (inline)
        {
            case LiteralInline literal:
                AddRun(runs, literal.Content.ToString(), bold, italic, strikethrough, code, link);
                break;
            case CodeInline codeInline:
                // Inline code forces the code flag for this run only.
                AddRun(runs, codeInline.Content, bold, italic, strikethrough, true, link);
                break;
            case HtmlEntityInline entity:
                AddRun(runs, entity.Transcoded.ToString(), bold, italic, strikethrough, code, link);
                break;
            case AutolinkInline autolink:
                // The address is both the text and the link; an e-mail address links by mailto.
                var autolinkUrl = autolink.IsEmail ? "mailto:" + autolink.Url : autolink.Url;
                AddRun(runs, autolink.Url, bold, italic, strikethrough, code, SafeLinkProtocols.IsSafe(autolinkUrl) ? autolinkUrl : link);
                break;
            // Both soft and hard line breaks become a newline run.
            case LineBreakInline:
                AddRun(runs, "\n", bold, italic, strikethrough, code, link);
                break;
            case EmphasisInline emphasis:
                // Two or more '*' or '_' delimiters mean bold and exactly one means italic; '~'
                // means strikethrough whatever the count.
                bool nextBold = bold || emphasis.DelimiterCount >= 2 && emphasis.DelimiterChar is '*' or '_';
                bool nextItalic = italic || emphasis.DelimiterCount == 1 && emphasis.DelimiterChar is '*' or '_';
                bool nextStrike = strikethrough || emphasis.DelimiterChar == '~';
                foreach (var child in emphasis)
                    AppendInline(child, runs, nextBold, nextItalic, nextStrike, code, link);
                break;
            case LinkInline linkInline:
                // A rejected URL is dropped and the text keeps the enclosing link, which is null
                // at the top level.
                var nextLink = SafeLinkProtocols.IsSafe(linkInline.Url) ? linkInline.Url : link;
                foreach (var child in linkInline)
                    AppendInline(child, runs, bold, italic, strikethrough, code, nextLink);
                break;
            // Must follow the EmphasisInline and LinkInline cases, which are also containers;
            // other containers pass their flags through unchanged.
            case ContainerInline container:
                foreach (var child in container)
                    AppendInline(child, runs, bold, italic, strikethrough, code, link);
                break;
        }
    }

    /// <summary>
    /// Empty text is dropped, and runs are never merged, so neighbours may share formatting. Code
    /// is marked by the Consolas font rather than a flag.
    /// </summary>
    static void AddRun(List<RichTextRun> runs, string text, bool bold, bool italic, bool strikethrough, bool code, string? link)
    {
        if (text.Length == 0) return;
        runs.Add(new RichTextRun
        {
            Text = text,
            Bold = bold,
            Italic = italic,
            Strikethrough = strikethrough,
            FontFamily = code ? "Consolas" : null,
            Hyperlink = link
        });
    }
}
