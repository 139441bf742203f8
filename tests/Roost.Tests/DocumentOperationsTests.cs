/*
 * Exercises RichDocumentOperations on small in-memory documents: text styles and clearing
 * formatting, table editing and its size limits, tab-delimited paste, moving or copying a heading
 * section into an embedded note, inserting a block at a caret, find and replace, and export to
 * Markdown and HTML. Each test builds its own document with the Paragraph and Text helpers or the
 * operations themselves, so tests share no state. Assertions then compare block types, run text
 * and counts after each operation.
 */
using Roost.Core.Models;

namespace Roost.Tests;

public class DocumentOperationsTests
{
    /// <summary>
    /// Builds a default block holding one run of the given text.
    /// </summary>
    private static RichTextBlock Paragraph(string text) => new() { Runs = [new RichTextRun { Text = text }] };

    /// <summary>
    /// Joins every run's text in order, ignoring formatting, so a block split across runs reads as
    /// one string.
    /// </summary>
    private static string Text(RichTextBlock block) => string.Concat(block.Runs.Select(run => run.Text));

    [Fact]
    public void TextStylesAreAppliedAndRead()
    {
        var block = Paragraph("Title");
        block.Runs[0].Bold = true;
        block.Runs[0].FontSize = 30;
        block.ListKind = RichListKind.Bullet;

        // Style ids are matched without regard to case: "HEADING2" is read back as "heading2".
        RichDocumentOperations.ApplyTextStyle(block, "HEADING2");
        var headingId = RichDocumentOperations.GetTextStyleId(block);
        RichDocumentOperations.ApplyTextStyle(block, "code");
        block.Payload!.Language = "csharp";
        // Reapplying the code style keeps the Language already set on the payload.
        RichDocumentOperations.ApplyTextStyle(block, "code");
        var codeLanguage = block.Payload.Language;
        // An unknown style id falls back to a normal paragraph. It clears the payload and list
        // kind, and it resets the Bold and FontSize set on the run at the start.
        RichDocumentOperations.ApplyTextStyle(block, "no such style");

        Assert.Equal("heading2", headingId);
        Assert.Equal("csharp", codeLanguage);
        Assert.Equal("normal", RichDocumentOperations.GetTextStyleId(block));
        Assert.Equal("paragraph", block.Type);
        Assert.Null(block.Payload);
        Assert.Equal(RichListKind.None, block.ListKind);
        Assert.False(block.Runs[0].Bold);
        Assert.Null(block.Runs[0].FontSize);
        // A heading styled "heading6" reads back as heading1, while CreateHeading with level 5
        // gives heading3.
        Assert.Equal("heading1", RichDocumentOperations.GetTextStyleId(new RichTextBlock { Type = "heading", Style = "heading6" }));
        Assert.Equal("heading3", RichDocumentOperations.CreateHeading("Deep", 5).Style);
    }

    [Fact]
    public void ClearFormattingResetsEveryRunProperty()
    {
        var run = new RichTextRun { Text = "x", Bold = true, Italic = true, Underline = true, Strikethrough = true, FontFamily = "Mono", FontSize = 9, ForegroundColor = "#f00", HighlightColor = "#ff0", Hyperlink = "https://a.example" };

        RichDocumentOperations.ClearFormatting([run]);

        // Assert.Equivalent compares every property, so only Text may survive ClearFormatting.
        Assert.Equivalent(new RichTextRun { Text = "x" }, run);
    }

    [Fact]
    public void TablesGrowAndShrink()
    {
        var table = RichDocumentOperations.CreateTable(2, 2);

        // An index of -1 is accepted, and the table grows to three rows.
        RichDocumentOperations.AddTableRow(table, -1);
        // A column index past the end is accepted too, so the table is now 3 by 3 before "top
        // right" is written into the third cell of row 0.
        RichDocumentOperations.AddTableColumn(table, 5);
        table.Payload!.Rows[0].Cells[2].Runs[0].Text = "top right";
        RichDocumentOperations.DeleteTableRow(table, 1);
        // Trace: 3 by 3, then deleting row 1 gives 2 by 3, then deleting column 0 gives 2 by 2.
        // This shifts "top right" from column 2 to column 1.
        RichDocumentOperations.DeleteTableColumn(table, 0);

        Assert.Equal((2, 2), (table.Payload.Rows.Count, table.Payload.Rows[0].Cells.Count));
        Assert.Equal("top right", table.Payload.Rows[0].Cells[1].Runs[0].Text);
        // Requests for 500 rows and 50 columns are capped at 100 rows and 20 columns.
        Assert.Equal((100, 20), (RichDocumentOperations.CreateTable(500, 50).Payload!.Rows.Count, RichDocumentOperations.CreateTable(500, 50).Payload!.Rows[0].Cells.Count));
        // A table can never lose its last row or last column. Table edits on a non-table block
        // throw ArgumentException.
        Assert.Throws<InvalidOperationException>(() => RichDocumentOperations.DeleteTableRow(RichDocumentOperations.CreateTable(1, 2), 0));
        Assert.Throws<InvalidOperationException>(() => RichDocumentOperations.DeleteTableColumn(RichDocumentOperations.CreateTable(2, 1), 0));
        Assert.Throws<ArgumentException>(() => RichDocumentOperations.AddTableRow(Paragraph("x"), 0));
    }

    [Fact]
    public void PastedTabDelimitedTextBecomesATable()
    {
        // Both CRLF and LF end a row. The last line "Pears" has one cell, so it is padded with an
        // empty second cell to match the two-column width.
        var table = RichDocumentOperations.TableFromTabDelimited("Name\tQty\r\nApples\t3\nPears");
        var rows = table.Payload!.Rows;

        // The first pasted line is treated as a header row.
        Assert.True(table.Payload.HasHeaderRow);
        Assert.Equal(["Name", "Qty", "Apples", "3", "Pears", ""], rows.SelectMany(row => row.Cells).Select(cell => cell.Runs[0].Text));
    }

    [Fact]
    public void PastingMoreThanATableHoldsKeepsTheFirstLinesAndCells()
    {
        var wideLine = string.Join('\t', Enumerable.Range(0, 21).Select(column => $"c{column}"));
        // The input is 101 lines, the first with 21 tab-separated cells "c0" to "c20", and each
        // later line holding a single "r" value.
        var text = string.Join('\n', Enumerable.Range(0, 101).Select(row => row == 0 ? wideLine : $"r{row}"));

        var rows = RichDocumentOperations.TableFromTabDelimited(text).Payload!.Rows;

        // Only the first 100 lines become rows, so "r100" is dropped. Only the first 20 cells are
        // kept, so "c20" is dropped. Every row is padded or cut to exactly 20 cells.
        Assert.Equal(100, rows.Count);
        Assert.All(rows, row => Assert.Equal(20, row.Cells.Count));
        Assert.Equal("c19", rows[0].Cells[19].Runs[0].Text);
        Assert.Equal("r99", rows[99].Cells[0].Runs[0].Text);
    }

    [Fact]
    public void AHeadingSectionMovesOrCopiesIntoAnEmbeddedNote()
    {
        var document = new RichTextDocument
        {
            Blocks =
            [
                RichDocumentOperations.CreateHeading("Intro"),
                Paragraph("opening"),
                RichDocumentOperations.CreateHeading("Details", 2),
                Paragraph("fine print"),
                RichDocumentOperations.CreateHeading("Next"),
            ],
        };
        var details = document.Blocks[2].Id;
        var child = Guid.NewGuid();

        var outline = RichDocumentOperations.BuildOutline(document);
        // The Details section runs from its level-2 heading up to the next heading of level 1
        // ("Next"), so it takes "Details" and "fine print".
        var moved = RichDocumentOperations.ExtractHeadingSection(document, details, child, move: true);
        var copied = RichDocumentOperations.ExtractHeadingSection(document, details, child, move: false);

        Assert.Equal([("Intro", 1), ("Details", 2), ("Next", 1)], outline.Select(item => (item.Title, item.Level)));
        Assert.Equal(["Details", "fine print"], moved.Child.Blocks.Select(Text));
        Assert.Equal("Details", moved.Title);
        // When moving, the section's blocks are replaced in place by one subnoteReference block
        // that points at the child note's Id.
        Assert.Equal(["heading", "paragraph", "subnoteReference", "heading"], moved.Parent.Blocks.Select(block => block.Type));
        Assert.Equal(child, moved.Parent.Blocks[2].Payload!.NoteId);
        // When copying, the section stays, and the reference is inserted after it.
        Assert.Equal(["heading", "paragraph", "heading", "paragraph", "subnoteReference", "heading"], copied.Parent.Blocks.Select(block => block.Type));
        // Both calls returned new parents and left the input document's five blocks untouched.
        Assert.Equal(5, document.Blocks.Count);
        // Extracting requires the Id of a heading block; a paragraph Id throws.
        Assert.Throws<ArgumentException>(() => RichDocumentOperations.ExtractHeadingSection(document, document.Blocks[1].Id, child, true));
    }

    [Fact]
    public void ABlockIsInsertedAtTheCaret()
    {
        var document = new RichTextDocument { Blocks = [new RichTextBlock { Type = "heading", Style = "heading1", Runs = [new RichTextRun { Text = "Hello ", Bold = true }, new RichTextRun { Text = "world" }] }] };
        var divider = new RichTextBlock { Type = "divider" };

        // Position 8 falls two characters into the second run, since "Hello " is six characters
        // long. The heading splits into "Hello wo" and "rld", and the divider goes between them at
        // index 1.
        var index = RichDocumentOperations.InsertBlockAtTextPosition(document, 0, 8, divider);
        // Inserting at offset 0 of the divider block puts the paragraph after it, at index 2.
        var afterTable = RichDocumentOperations.InsertBlockAtTextPosition(document, 1, 0, Paragraph("x"));

        Assert.Equal(1, index);
        Assert.Equal(2, afterTable);
        // The first half keeps the bold run. The second half stays a heading but gets a new Id, as
        // the later assertions check.
        Assert.Equal(["Hello wo", "", "x", "", "rld"], document.Blocks.Select(Text));
        Assert.True(document.Blocks[0].Runs[0].Bold);
        Assert.Equal("heading", document.Blocks[4].Type);
        Assert.NotEqual(document.Blocks[0].Id, document.Blocks[4].Id);
    }

    [Fact]
    public void TextIsFoundAndReplaced()
    {
        var table = RichDocumentOperations.TableFromTabDelimited("cat\tCatalog");
        var document = new RichTextDocument { Blocks = [Paragraph("The cat sat. A CAT ran."), table, Paragraph("Late fee: fee")] };

        // The default search ignores case and matches inside words. It finds "cat" and "CAT" in
        // the paragraph, and "cat" and "Catalog" in the table cells: four in all.
        var all = RichDocumentOperations.Find(document, "cat");
        // The whole-word search drops "Catalog", leaving three matches.
        var whole = RichDocumentOperations.Find(document, "cat", wholeWord: true);
        // With matchCase only "CAT" matches. It starts at offset 15, and Preview is the text of
        // its whole block.
        var exact = RichDocumentOperations.Find(document, "CAT", matchCase: true);
        var replaced = RichDocumentOperations.ReplaceAll(document, "cat", "dog", wholeWord: true);
        // The replacement text is used literally, so "$0.50" is inserted as written. The two "fee"
        // matches in "Late fee: fee" give a count of 2.
        var literal = RichDocumentOperations.ReplaceAll(document, "fee", "$0.50");

        Assert.Equal(4, all.Count);
        Assert.Equal(3, whole.Count);
        Assert.Equal((15, "The cat sat. A CAT ran."), (exact.Single().Start, exact.Single().Preview));
        // The fourth match lies in the table, which is block index 1.
        Assert.Equal(1, all[3].BlockIndex);
        Assert.Equal(3, replaced);
        Assert.Equal("The dog sat. A dog ran.", Text(document.Blocks[0]));
        Assert.Equal("dog", table.Payload!.Rows[0].Cells[0].Runs[0].Text);
        Assert.Equal(2, literal);
        Assert.Equal("Late $0.50: $0.50", Text(document.Blocks[2]));
        // An empty search string finds nothing.
        Assert.Empty(RichDocumentOperations.Find(document, ""));
    }

    [Fact]
    public void DocumentsExportToMarkdownAndSafeHtml()
    {
        var document = new RichTextDocument
        {
            Blocks =
            [
                RichDocumentOperations.CreateHeading("Plan <b>", 2),
                new RichTextBlock { Runs = [new RichTextRun { Text = "bold_text", Bold = true }, new RichTextRun { Text = " site", Hyperlink = "https://example.com" }, new RichTextRun { Text = " bad", Hyperlink = "javascript:alert(1)" }] },
                new RichTextBlock { Type = "checklistItem", IsChecked = true, Runs = [new RichTextRun { Text = "<script>x</script>" }] },
                RichDocumentOperations.TableFromTabDelimited("a|b\tc"),
            ],
        };

        var markdown = RichDocumentOperations.ToMarkdown(document);
        var html = RichDocumentOperations.ToSanitizedHtml(document);

        // The Markdown output escapes the underscore and the table pipe, writes the javascript
        // link as plain text, and leaves angle brackets in the text as they are.
        Assert.Equal("## Plan <b>\n\n**bold\\_text**[ site](https://example.com) bad\n\n- [x] <script>x</script>\n\n| a\\|b | c |\n| --- | --- |", markdown.ReplaceLineEndings("\n"));
        Assert.Contains("<h2>Plan &lt;b&gt;</h2>", html);
        // HTML links get rel="noopener noreferrer", and the javascript link is rendered as plain
        // text.
        Assert.Contains("<a rel=\"noopener noreferrer\" href=\"https://example.com\"> site</a> bad", html);
        // A checklist item is rendered as a paragraph with a "- [x]" prefix, with its markup
        // escaped.
        Assert.Contains("<p>- [x] &lt;script&gt;x&lt;/script&gt;</p>", html);
        // Pasted tables have a header row, so the first row uses th cells, and the pipe needs no
        // escaping in HTML.
        Assert.Contains("<tr><th>a|b</th><th>c</th></tr>", html);
        Assert.DoesNotContain("javascript", html);
    }
}
