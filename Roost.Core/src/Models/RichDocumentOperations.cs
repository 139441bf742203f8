/*
 * Works on the document model of blocks made of text runs: it maps blocks to and from named
 * text-style presets, builds and reshapes tables, splits blocks to insert new ones, pulls a
 * heading's section out into a separate note, finds and replaces text, and exports to Markdown or
 * HTML. Every method is static and no state is kept between calls. Table edits all go through
 * RequireTable, so they throw unless the block's type is "table" and it has a payload. Find,
 * ReplaceAll and BuildOutline walk blocks through RichTextDocumentCodec.EnumerateBlocks, while
 * both exports iterate only document.Blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;

namespace Roost.Core.Models;

public static class RichDocumentOperations
{
    /// <summary>
    /// The first entry, "normal", is the fallback GetTextStylePreset returns for an unknown id.
    /// Each preset gives a block type, a block style (null for plain paragraphs), a font size and a
    /// bold flag.
    /// </summary>
    public static IReadOnlyList<RichTextStylePreset> TextStylePresets { get; } =
    [
        new RichTextStylePreset("normal", "paragraph", null, 14.67, false), new RichTextStylePreset("title", "heading", "title", 32, true),
        new RichTextStylePreset("heading1", "heading", "heading1", 26, true), new RichTextStylePreset("heading2", "heading", "heading2", 20, true),
        new RichTextStylePreset("heading3", "heading", "heading3", 16, true), new RichTextStylePreset("subtitle", "heading", "subtitle", 18, false),
        new RichTextStylePreset("section", "heading", "section", 15.5, true), new RichTextStylePreset("subsection", "heading", "subsection", 14.67, true),
        new RichTextStylePreset("quote", "blockQuote", "quote", 13, false), new RichTextStylePreset("code", "codeBlock", "code", 13, false),
    ];

    /// <summary>
    /// Ids match without regard to case, so "Heading1" finds the "heading1" preset, and an
    /// unmatched or null id yields "normal".
    /// </summary>
    public static RichTextStylePreset GetTextStylePreset(string id) =>
        TextStylePresets.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase)) ?? TextStylePresets[0];

    public static string GetTextStyleId(RichTextBlock block)
    {
        ArgumentNullException.ThrowIfNull(block);
        // Any heading style not listed, including "heading1", null and "heading4" to "heading6",
        // reports as "heading1", because the presets only go as deep as heading3.
        if (block.Type == "heading") return block.Style?.ToLowerInvariant() switch { "title" => "title", "heading2" => "heading2", "heading3" => "heading3", "subtitle" => "subtitle", "section" => "section", "subsection" => "subsection", _ => "heading1" };
        return block.Type switch { "blockQuote" => "quote", "codeBlock" => "code", _ => "normal" };
    }

    public static void ApplyTextStyle(RichTextBlock block, string id)
    {
        ArgumentNullException.ThrowIfNull(block);
        var style = GetTextStylePreset(id);
        // Switching style also drops list membership and the checked state, so a checklist item
        // turned into a heading is no longer a list item.
        block.Type = style.BlockType; block.Style = style.BlockStyle; block.ListKind = RichListKind.None; block.IsChecked = false;
        // Only the code preset keeps a payload, creating one with language "Plain text" when none
        // exists. Every other preset sets it to null, so things such as a code language are lost
        // on leaving code style.
        block.Payload = style.Id == "code" ? block.Payload ?? new RichBlockPayload { Language = "Plain text" } : null;
        foreach (var run in block.Runs)
        {
            // Per-run size and bold are cleared so that the preset's size and weight take effect.
            // Code style also clears the font family.
            run.FontSize = null; run.Bold = false;
            if (style.Id == "code") run.FontFamily = null;
        }
    }

    public static RichTextBlock CreateHeading(string title, int level = 1)
    {
        // The level is clamped to 1..3, so level 0 gives "heading1" and level 5 gives "heading3".
        return new RichTextBlock { Type = "heading", Style = $"heading{Math.Clamp(level, 1, 3)}", Runs = [new RichTextRun { Text = title }] };
    }

    public static RichTextBlock CreateTable(int rows, int columns, bool headerRow = true)
    {
        // Sizes are clamped to 1..100 rows and 1..20 columns. Each cell starts with a single empty
        // run, which TableFromTabDelimited relies on when it writes to Runs[0].
        rows = Math.Clamp(rows, 1, 100); columns = Math.Clamp(columns, 1, 20);
        var payload = new RichBlockPayload { HasHeaderRow = headerRow };
        for (var r = 0; r < rows; r++)
        {
            var row = new RichTableRow();
            for (var c = 0; c < columns; c++) row.Cells.Add(new RichTableCell { Runs = [new RichTextRun()] });
            payload.Rows.Add(row);
        }
        return new RichTextBlock { Type = "table", Payload = payload };
    }

    public static void AddTableRow(RichTextBlock table, int afterRow)
    {
        var payload = RequireTable(table);
        // The new row's width is taken from the first row only, with at least one cell.
        var columns = Math.Max(1, payload.Rows.FirstOrDefault()?.Cells.Count ?? 1);
        var row = new RichTableRow();
        for (var c = 0; c < columns; c++) row.Cells.Add(new RichTableCell { Runs = [new RichTextRun()] });
        // The row goes after afterRow. Passing -1 inserts at the top, and any index past the end
        // appends.
        payload.Rows.Insert(Math.Clamp(afterRow + 1, 0, payload.Rows.Count), row);
    }

    public static void DeleteTableRow(RichTextBlock table, int rowIndex)
    {
        var payload = RequireTable(table);
        if (payload.Rows.Count <= 1) throw new InvalidOperationException("A table must retain at least one row.");
        // An out-of-range index is clamped rather than rejected, so a too-large index removes the
        // last row.
        payload.Rows.RemoveAt(Math.Clamp(rowIndex, 0, payload.Rows.Count - 1));
    }

    public static void AddTableColumn(RichTextBlock table, int afterColumn)
    {
        var payload = RequireTable(table);
        foreach (var row in payload.Rows)
            row.Cells.Insert(Math.Clamp(afterColumn + 1, 0, row.Cells.Count), new RichTableCell { Runs = [new RichTextRun()] });
    }

    public static void DeleteTableColumn(RichTextBlock table, int columnIndex)
    {
        var payload = RequireTable(table);
        // Every row is checked before any cell is removed, so a failed call leaves the table
        // unchanged and no row can end up with zero cells.
        if (payload.Rows.Any(row => row.Cells.Count <= 1)) throw new InvalidOperationException("A table must retain at least one column.");
        foreach (var row in payload.Rows) row.Cells.RemoveAt(Math.Clamp(columnIndex, 0, row.Cells.Count - 1));
    }

    public static RichTextBlock TableFromTabDelimited(string text, bool headerRow = true)
    {
        // CR and CRLF are turned into LF first, so an empty or null text yields one empty line and
        // therefore a 1 x 1 table.
        var lines = NormalizeLines(text).Split('\n');
        // The widest line sets the column count, and shorter lines leave their trailing cells
        // empty. CreateTable clamps the size to 100 rows and 20 columns, and only the rows and
        // cells the table has are filled, so lines and cells past the clamp are left out.
        var columns = Math.Max(1, lines.Select(line => line.Split('\t').Length).DefaultIfEmpty(1).Max());
        var table = CreateTable(Math.Max(1, lines.Length), columns, headerRow);
        for (var r = 0; r < table.Payload!.Rows.Count; r++)
        {
            var cells = lines[r].Split('\t');
            for (var c = 0; c < Math.Min(cells.Length, table.Payload.Rows[r].Cells.Count); c++) table.Payload.Rows[r].Cells[c].Runs[0].Text = cells[c];
        }
        return table;
    }

    public static IReadOnlyList<RichOutlineItem> BuildOutline(RichTextDocument document)
    {
        // Blocks come from EnumerateBlocks, and each item pairs the block id, the joined run text
        // and the level from HeadingLevel, in document order.
        return RichTextDocumentCodec.EnumerateBlocks(document).Where(block => block.Type == "heading").Select(block =>
            new RichOutlineItem(block.Id, string.Concat(block.Runs.Select(run => run.Text)), HeadingLevel(block))).ToArray();
    }

    public static SubnoteExtractionResult ExtractHeadingSection(RichTextDocument source, string headingBlockId, Guid childNoteId, bool move)
    {
        var clone = RichTextDocumentCodec.Clone(source);
        // Only top-level blocks of the cloned document are searched, and the id must belong to a
        // heading.
        var index = clone.Blocks.FindIndex(block => block.Id == headingBlockId && block.Type == "heading");
        if (index < 0) throw new ArgumentException("The selected heading was not found.", nameof(headingBlockId));
        var level = HeadingLevel(clone.Blocks[index]);
        var end = index + 1;
        while (end < clone.Blocks.Count && !(clone.Blocks[end].Type == "heading" && HeadingLevel(clone.Blocks[end]) <= level)) end++;
        // Each section block is passed through RichTextDocumentCodec.Clone again, so the child
        // document gets its own block objects rather than sharing them with the returned parent.
        var sectionBlocks = clone.Blocks.Skip(index).Take(end - index).Select(block => RichTextDocumentCodec.Clone(new RichTextDocument { Blocks = [block] }).Blocks[0]).ToList();
        var title = string.Concat(sectionBlocks[0].Runs.Select(run => run.Text)).Trim();
        if (string.IsNullOrWhiteSpace(title)) title = "Embedded Note";
        var child = new RichTextDocument { Blocks = sectionBlocks };
        var reference = new RichTextBlock { Type = "subnoteReference", Payload = new RichBlockPayload { NoteId = childNoteId, Title = title } };
        // Moving replaces the whole section with the reference block. Copying leaves the section
        // in place and inserts the reference right after it, at index end.
        if (move)
        {
            clone.Blocks.RemoveRange(index, end - index);
            clone.Blocks.Insert(index, reference);
        }
        else clone.Blocks.Insert(end, reference);
        return new SubnoteExtractionResult(clone, child, reference, title);
    }

    public static int InsertBlockAtTextPosition(RichTextDocument document, int blockIndex, int characterOffset, RichTextBlock insertedBlock)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(insertedBlock);
        // An empty document first gets one default block, so the clamp below always has a valid
        // range.
        if (document.Blocks.Count == 0) document.Blocks.Add(new RichTextBlock());
        blockIndex = Math.Clamp(blockIndex, 0, document.Blocks.Count - 1);
        var original = document.Blocks[blockIndex];
        // Blocks without inline text, such as tables, dividers and images, are not split: the new
        // block goes after them, followed by an empty paragraph.
        if (!SupportsInlineText(original)) { document.Blocks.Insert(blockIndex + 1, insertedBlock); document.Blocks.Insert(blockIndex + 2, new RichTextBlock { Runs = [new RichTextRun()] }); return blockIndex + 1; }
        var length = original.Runs.Sum(run => run.Text?.Length ?? 0);
        // The offset counts characters across all runs joined together.
        characterOffset = Math.Clamp(characterOffset, 0, length);
        var leading = CloneBlock(original);
        // At the very end of the text, the trailing block is a fresh empty paragraph instead of a
        // copy of the original's type. Either way it gets a new id, while the leading block keeps
        // the original's id.
        var trailing = characterOffset >= length ? new RichTextBlock { Runs = [new RichTextRun()] } : CloneBlock(original); trailing.Id = Guid.NewGuid().ToString("N");
        // For example, runs "Hel" and "lo" split at offset 4 give leading "Hel","l" and trailing
        // "o", each slice keeping its run's formatting.
        leading.Runs = SliceRuns(original.Runs, 0, characterOffset);
        trailing.Runs = characterOffset >= length ? [new RichTextRun()] : SliceRuns(original.Runs, characterOffset, length);
        if (leading.Runs.Count == 0) leading.Runs.Add(new RichTextRun());
        if (trailing.Runs.Count == 0) trailing.Runs.Add(new RichTextRun());
        document.Blocks[blockIndex] = leading;
        document.Blocks.Insert(blockIndex + 1, insertedBlock);
        document.Blocks.Insert(blockIndex + 2, trailing);
        // The return value is the index of the inserted block, which now sits between the two
        // halves.
        return blockIndex + 1;
    }

    public static IReadOnlyList<RichFindMatch> Find(RichTextDocument document, string query, bool matchCase = false, bool wholeWord = false)
    {
        if (string.IsNullOrEmpty(query)) return [];
        var regex = CreateFindRegex(query, matchCase, wholeWord);
        var matches = new List<RichFindMatch>();
        var blockIndex = 0;
        foreach (var block in RichTextDocumentCodec.EnumerateBlocks(document))
        {
            // Matches are found in the block's joined run text, so a match may span runs. Its
            // start is then mapped back to a run index and an offset within that run.
            var plain = string.Concat(block.Runs.Select(run => run.Text));
            foreach (Match match in regex.Matches(plain))
            {
                var run = 0; var offset = match.Index;
                // For example, runs "ab","cde" with a match at index 3 give run 1, offset 1. The
                // loop stops at the last run, so an offset past the end stays in that run.
                while (run < block.Runs.Count - 1 && offset >= block.Runs[run].Text.Length) { offset -= block.Runs[run].Text.Length; run++; }
                run = Math.Min(run, Math.Max(0, block.Runs.Count - 1));
                matches.Add(new RichFindMatch(block.Id, run, offset, match.Length, Preview(plain, match.Index, match.Length), blockIndex));
            }
            foreach (var cell in block.Payload?.Rows.SelectMany(row => row.Cells) ?? [])
            {
                var text = string.Concat(cell.Runs.Select(run => run.Text));
                // Table cell matches report run 0 and an offset within the cell's joined text, and
                // they carry the id and index of the table block rather than anything naming the
                // cell.
                foreach (Match match in regex.Matches(text)) matches.Add(new RichFindMatch(block.Id, 0, match.Index, match.Length, Preview(text, match.Index, match.Length), blockIndex));
            }
            blockIndex++;
        }
        return matches;
    }

    public static int ReplaceAll(RichTextDocument document, string query, string replacement, bool matchCase = false, bool wholeWord = false)
    {
        if (string.IsNullOrEmpty(query)) return 0;
        var regex = CreateFindRegex(query, matchCase, wholeWord);
        var count = 0;
        foreach (var block in RichTextDocumentCodec.EnumerateBlocks(document))
        {
            // Here matching is done on each run by itself, so text split across two runs is
            // neither counted nor replaced. A null replacement removes the matched text.
            foreach (var run in block.Runs) { count += regex.Matches(run.Text).Count; run.Text = regex.Replace(run.Text, _ => replacement ?? string.Empty); }
            foreach (var cell in block.Payload?.Rows.SelectMany(row => row.Cells) ?? []) foreach (var run in cell.Runs) { count += regex.Matches(run.Text).Count; run.Text = regex.Replace(run.Text, _ => replacement ?? string.Empty); }
        }
        return count;
    }

    public static void ClearFormatting(IEnumerable<RichTextRun> runs)
    {
        foreach (var run in runs)
        {
            // Every character-level attribute is reset, including the hyperlink, while block-level
            // type and style are left alone.
            run.FontFamily = null; run.FontSize = null; run.Bold = false; run.Italic = false; run.Underline = false;
            run.Strikethrough = false; run.ForegroundColor = null; run.HighlightColor = null; run.Hyperlink = null;
        }
    }

    public static string ToMarkdown(RichTextDocument document)
    {
        var builder = new StringBuilder();
        foreach (var block in document.Blocks)
        {
            var content = string.Concat(block.Runs.Select(MarkdownRun));
            // Numbered items all export as "1. " and checklist items as "- [x] " or "- [ ] ". Code
            // block text is written raw, without Markdown escaping.
            var line = block.Type switch
            {
                "heading" => $"{new string('#', HeadingLevel(block))} {content}",
                "blockQuote" => $"> {content}",
                "codeBlock" => $"```{block.Payload?.Language}\n{RawText(block)}\n```",
                "divider" => "---",
                "image" => $"![{EscapeMarkdown(block.Payload?.AltText ?? string.Empty)}](assets/{EscapeMarkdown(block.Payload?.DisplayName ?? block.Payload?.AssetId?.ToString() ?? "image")})",
                "subnoteReference" => $"**Embedded Note:** {EscapeMarkdown(block.Payload?.Title ?? "Embedded Note")}",
                "table" => MarkdownTable(block),
                _ => ListPrefix(block) + content,
            };
            // Each block is followed by a blank line, and the TrimEnd after the loop removes the
            // final one.
            builder.AppendLine(line).AppendLine();
        }
        return builder.ToString().TrimEnd();
    }

    public static string ToSanitizedHtml(RichTextDocument document)
    {
        var builder = new StringBuilder("<!doctype html><meta charset=\"utf-8\"><title>ClingNote export</title>");
        builder.Append("<style>body{font:16px Segoe UI,Arial,sans-serif;max-width:900px;margin:40px auto;line-height:1.5;color:#26313a}table{border-collapse:collapse}td,th{border:1px solid #ccd3d8;padding:6px 10px}pre{background:#f3f5f6;padding:12px;overflow:auto}blockquote{border-left:3px solid #7b929e;padding-left:12px;color:#4c5b63}</style><body>");
        foreach (var block in document.Blocks)
        {
            var content = string.Concat(block.Runs.Select(HtmlRun));
            // Run text is HTML-encoded by HtmlRun. Images export only a caption (falling back to
            // alt text, then "Image") and no picture.
            builder.Append(block.Type switch
            {
                "heading" => $"<h{HeadingLevel(block)}>{content}</h{HeadingLevel(block)}>",
                "blockQuote" => $"<blockquote>{content}</blockquote>",
                "codeBlock" => $"<pre><code>{WebUtility.HtmlEncode(RawText(block))}</code></pre>",
                "divider" => "<hr>",
                "image" => $"<figure><figcaption>{WebUtility.HtmlEncode(block.Payload?.Caption ?? block.Payload?.AltText ?? "Image")}</figcaption></figure>",
                "table" => HtmlTable(block),
                "subnoteReference" => $"<aside><strong>Embedded Note:</strong> {WebUtility.HtmlEncode(block.Payload?.Title ?? "Embedded Note")}</aside>",
                _ => $"<p>{WebUtility.HtmlEncode(ListPrefix(block))}{content}</p>",
            });
        }
        return builder.Append("</body>").ToString();
    }


    private static RichBlockPayload RequireTable(RichTextBlock table)
    { if (table.Type != "table" || table.Payload is null) throw new ArgumentException("The selected block is not a table.", nameof(table)); return table.Payload; }
    /// <summary>
    /// Levels 4 to 6 are recognized here even though no preset produces them, and "title",
    /// "subtitle", "section" and "subsection" all export as level 1.
    /// </summary>
    private static int HeadingLevel(RichTextBlock block) => block.Style?.ToLowerInvariant() switch { "heading2" => 2, "heading3" => 3, "heading4" => 4, "heading5" => 5, "heading6" => 6, _ => 1 };
    private static bool SupportsInlineText(RichTextBlock block) => block.Type is "paragraph" or "codeBlock" or "heading" or "bulletedListItem" or "numberedListItem" or "checklistItem" or "blockQuote";
    private static RichTextBlock CloneBlock(RichTextBlock block) => RichTextDocumentCodec.Clone(new RichTextDocument { Blocks = [block] }).Blocks[0];
    /// <summary>
    /// Positions are absolute over the joined text, and each run keeps only its overlap with
    /// start..end. For example, runs "ab","cde" with start 1 and end 4 give "b","cd", each copied
    /// with its formatting.
    /// </summary>
    private static List<RichTextRun> SliceRuns(IReadOnlyList<RichTextRun> runs, int start, int end)
    {
        var result = new List<RichTextRun>();
        var position = 0;
        foreach (var run in runs)
        {
            var text = run.Text ?? string.Empty;
            var runStart = Math.Max(0, start - position);
            var runEnd = Math.Min(text.Length, end - position);
            position += text.Length;
            if (runEnd > runStart) { var clone = CloneBlock(new RichTextBlock { Runs = [run] }).Runs[0]; clone.Text = text[runStart..runEnd]; result.Add(clone); }
        }
        return result;
    }
    /// <summary>
    /// The query is escaped, so it is matched as literal text. Whole-word mode wraps it in \b, and
    /// a match that takes over one second throws a RegexMatchTimeoutException.
    /// </summary>
    private static Regex CreateFindRegex(string query, bool matchCase, bool wholeWord) => new((wholeWord ? @"\b" : string.Empty) + Regex.Escape(query) + (wholeWord ? @"\b" : string.Empty), RegexOptions.CultureInvariant | (matchCase ? RegexOptions.None : RegexOptions.IgnoreCase), TimeSpan.FromSeconds(1));
    /// <summary>
    /// The preview shows up to 24 characters on each side of the match, cut off at the text's ends.
    /// </summary>
    private static string Preview(string text, int start, int length) => text[Math.Max(0, start - 24)..Math.Min(text.Length, start + length + 24)];
    private static string NormalizeLines(string text) => (text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
    private static string RawText(RichTextBlock b) => string.Concat(b.Runs.Select(r => r.Text));
    /// <summary>
    /// The block type decides first. Other block types fall back to their ListKind, so a paragraph
    /// with a list kind still gets a prefix.
    /// </summary>
    private static string ListPrefix(RichTextBlock block) => (block.Type switch { "bulletedListItem" => RichListKind.Bullet, "numberedListItem" => RichListKind.Number, "checklistItem" => RichListKind.Checklist, _ => block.ListKind }) switch
    { RichListKind.Bullet => "- ", RichListKind.Number => "1. ", RichListKind.Checklist => block.IsChecked ? "- [x] " : "- [ ] ", _ => string.Empty };
    /// <summary>
    /// Emphasis nests in a fixed order: bold inside italic inside strikethrough. Underline has no
    /// Markdown form and is dropped, and a link is emitted only when it is not blank and
    /// SafeLinkProtocols.IsSafe accepts it.
    /// </summary>
    private static string MarkdownRun(RichTextRun run)
    { var text = EscapeMarkdown(run.Text); if (run.Bold) text = $"**{text}**"; if (run.Italic) text = $"*{text}*"; if (run.Strikethrough) text = $"~~{text}~~"; return SafeLinkProtocols.IsSafe(run.Hyperlink) && !string.IsNullOrWhiteSpace(run.Hyperlink) ? $"[{text}]({run.Hyperlink})" : text; }
    private static string HtmlRun(RichTextRun run)
    { var text = WebUtility.HtmlEncode(run.Text); if (run.Bold) text = $"<strong>{text}</strong>"; if (run.Italic) text = $"<em>{text}</em>"; if (run.Underline) text = $"<u>{text}</u>"; if (run.Strikethrough) text = $"<s>{text}</s>"; return SafeLinkProtocols.IsSafe(run.Hyperlink) && !string.IsNullOrWhiteSpace(run.Hyperlink) ? $"<a rel=\"noopener noreferrer\" href=\"{WebUtility.HtmlEncode(run.Hyperlink)}\">{text}</a>" : text; }
    /// <summary>
    /// Markdown tables always use the first row as the header, with a "---" separator per cell in
    /// that row, whatever HasHeaderRow says.
    /// </summary>
    private static string MarkdownTable(RichTextBlock block)
    { var rows = block.Payload?.Rows ?? []; if (rows.Count == 0) return string.Empty; var b = new StringBuilder(); b.AppendLine("| " + string.Join(" | ", rows[0].Cells.Select(CellText)) + " |"); b.AppendLine("| " + string.Join(" | ", rows[0].Cells.Select(_ => "---")) + " |"); foreach (var row in rows.Skip(1)) b.AppendLine("| " + string.Join(" | ", row.Cells.Select(CellText)) + " |"); return b.ToString().TrimEnd(); }
    /// <summary>
    /// Only the first row uses th cells, and only when HasHeaderRow is true. Cell runs go through
    /// HtmlRun, so their text is encoded.
    /// </summary>
    private static string HtmlTable(RichTextBlock block)
    { var b = new StringBuilder("<table>"); var rows = block.Payload?.Rows ?? []; for (var r = 0; r < rows.Count; r++) { var tag = r == 0 && (block.Payload?.HasHeaderRow ?? false) ? "th" : "td"; b.Append("<tr>"); foreach (var c in rows[r].Cells) b.Append($"<{tag}>{string.Concat(c.Runs.Select(HtmlRun))}</{tag}>"); b.Append("</tr>"); } return b.Append("</table>").ToString(); }
    /// <summary>
    /// Pipes are escaped after the Markdown escaping so that cell text cannot end a table cell
    /// early.
    /// </summary>
    private static string CellText(RichTableCell cell) => EscapeMarkdown(string.Concat(cell.Runs.Select(r => r.Text))).Replace("|", "\\|", StringComparison.Ordinal);
    /// <summary>
    /// Backslashes are escaped first, so the backslashes added for asterisks and underscores are
    /// not doubled.
    /// </summary>
    private static string EscapeMarkdown(string value) => (value ?? string.Empty).Replace("\\", "\\\\", StringComparison.Ordinal).Replace("*", "\\*", StringComparison.Ordinal).Replace("_", "\\_", StringComparison.Ordinal);
}
