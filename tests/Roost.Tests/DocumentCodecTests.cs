/*
 * Tests the RichTextDocumentCodec round trip: storing, repairing and upgrading documents,
 * reporting content it cannot support, plain-text conversion and deep cloning. It also tests
 * Markdown import and detection through MarkdownDocumentCodec. Each test builds its input inline
 * and checks the result block by block, so no state carries from one test to the next.
 */
using Roost.Core.Models;

namespace Roost.Tests;

public class DocumentCodecTests
{
    [Fact]
    public void ADocumentIsStoredRepairedAndReadBack()
    {
        // Each block is deliberately invalid in its own way: a duplicate Id, an oversized font, a
        // script hyperlink, an indent of 20, and an empty Type with a nested child.
        var document = new RichTextDocument
        {
            Blocks =
            [
                new RichTextBlock { Id = "same", Runs = [new RichTextRun { Text = "Hello", Bold = true, FontSize = 300, Hyperlink = "javascript:alert(1)" }] },
                new RichTextBlock { Id = "same", Type = RichBlockTypes.BulletedListItem, IndentLevel = 20, Runs = [new RichTextRun { Text = "item", Hyperlink = "https://example.com" }] },
                new RichTextBlock { Type = "", Children = [new RichTextBlock { Runs = [new RichTextRun { Text = "nested" }] }] },
            ],
        };

        var json = RichTextDocumentCodec.Serialize(document);
        var loaded = RichTextDocumentCodec.Deserialize(json);
        // EnumerateBlocks flattens children, so the three top-level blocks plus the nested one
        // give four entries.
        var blocks = RichTextDocumentCodec.EnumerateBlocks(loaded.Document!).ToList();

        Assert.True(loaded.IsSupported);
        Assert.False(loaded.WasUpgraded);
        Assert.Equal(json, loaded.OriginalJson);
        // Four distinct Ids among four blocks means the second "same" was given a new Id. The
        // first block keeps "same", as the next assertion checks.
        Assert.Equal(4, blocks.Select(block => block.Id).Distinct().Count());
        Assert.Equal("same", blocks[0].Id);
        // A font size of 300 is dropped to null, and the javascript: link is removed. Bold
        // survives on the same run.
        Assert.Null(blocks[0].Runs[0].FontSize);
        Assert.Null(blocks[0].Runs[0].Hyperlink);
        Assert.True(blocks[0].Runs[0].Bold);
        Assert.Equal(RichListKind.Bullet, blocks[1].ListKind);
        // An indent of 20 is clamped to 12, and the https link is kept.
        Assert.Equal(12, blocks[1].IndentLevel);
        Assert.Equal("https://example.com", blocks[1].Runs[0].Hyperlink);
        Assert.Equal(RichBlockTypes.Paragraph, blocks[2].Type);
        Assert.Equal("nested", blocks[3].Runs[0].Text);
        // The childless-run container paragraph contributes an empty line between "item" and
        // "nested", hence two NewLines in a row.
        Assert.Equal("Hello" + Environment.NewLine + "item" + Environment.NewLine + Environment.NewLine + "nested", RichTextDocumentCodec.ToPlainText(loaded.Document!));
    }

    [Fact]
    public void OlderVersionsAreUpgradedAndUnknownContentIsReported()
    {
        // The version 1 input carries an extra "theme" property that the codec has no model for.
        var v1 = RichTextDocumentCodec.Deserialize("""{"version":1,"blocks":[{"runs":[{"text":"old"}]}],"theme":"dark"}""");
        var v1Heading = RichTextDocumentCodec.Deserialize("""{"version":1,"blocks":[{"type":"heading","runs":[]}]}""");
        var future = RichTextDocumentCodec.Deserialize("""{"version":3,"blocks":[]}""");
        var unknown = RichTextDocumentCodec.Deserialize("""{"version":2,"blocks":[{"type":"kanban"}]}""");

        Assert.True(v1.IsSupported);
        Assert.True(v1.WasUpgraded);
        Assert.Equal(RichTextDocument.CurrentVersion, v1.Document!.Version);
        // The unknown "theme" property survives the upgrade and is written back out on Serialize.
        Assert.Contains("\"theme\":\"dark\"", RichTextDocumentCodec.Serialize(v1.Document));
        // A version 1 heading is still upgraded, yet the result is reported as unsupported.
        Assert.False(v1Heading.IsSupported);
        Assert.True(v1Heading.WasUpgraded);
        Assert.False(future.IsSupported);
        // A version 3 document with no blocks is unsupported, but its parsed Document is still
        // handed back.
        Assert.NotNull(future.Document);
        Assert.False(unknown.IsSupported);
        // An unrecognised block type makes the document unsupported, and the type name appears in
        // Error.
        Assert.Contains("kanban", unknown.Error);
        // Blank or malformed JSON yields no Document at all.
        Assert.Null(RichTextDocumentCodec.Deserialize("  ").Document);
        Assert.Null(RichTextDocumentCodec.Deserialize("{not json").Document);
    }

    [Fact]
    public void PlainTextConvertsBothWaysAndClonesAreDeep()
    {
        // CRLF and lone CR both end a line here, so the input becomes three paragraphs.
        var document = RichTextDocumentCodec.FromPlainText("first\r\nsecond\rthird");
        document.Blocks.Add(new RichTextBlock { Type = RichBlockTypes.ChecklistItem, IsChecked = true, Runs = [new RichTextRun { Text = "done" }] });
        document.Blocks.Add(RichDocumentOperations.TableFromTabDelimited("a\tb"));
        document.Blocks.Add(new RichTextBlock { Type = RichBlockTypes.Image, Payload = new RichBlockPayload { AltText = "a chart" } });

        var clone = RichTextDocumentCodec.Clone(document);
        clone.Blocks[0].Runs[0].Text = "changed";

        // Each block type has its own plain-text form: a checked item becomes "[x] done", a table
        // row keeps its tab, and an image contributes its alt text.
        Assert.Equal(string.Join(Environment.NewLine, "first", "second", "third", "[x] done", "a\tb", "a chart"), RichTextDocumentCodec.ToPlainText(document));
        // Editing the clone's run left the original untouched, yet the clone keeps the same block
        // Ids.
        Assert.Equal("first", document.Blocks[0].Runs[0].Text);
        Assert.Equal(document.Blocks[0].Id, clone.Blocks[0].Id);
        // Null text still produces a document with exactly one block.
        Assert.Single(RichTextDocumentCodec.FromPlainText(null).Blocks);
    }

    [Fact]
    public void MarkdownIsImported()
    {
        const string markdown = """
            # Plan

            Some **bold**, *soft*, ~~gone~~ and [a link](https://example.com) or [bad](javascript:alert(1)) &amp; <https://example.org>.

            - [x] done
            - open
              1. nested

            > quoted

            ```csharp
            var x = 1;
            ```

            ---
            """;

        var document = MarkdownDocumentCodec.Parse(markdown);
        var blocks = document.Blocks;
        var runs = blocks[1].Runs;

        // Eight blocks come out. The "  1. nested" line under "- open" becomes its own numbered
        // item, and the blank lines produce no blocks.
        Assert.Equal(["heading", "paragraph", "checklistItem", "bulletedListItem", "numberedListItem", "blockQuote", "codeBlock", "divider"], blocks.Select(block => block.Type));
        Assert.Equal("heading1", blocks[0].Style);
        Assert.True(runs.Single(run => run.Text == "bold").Bold);
        Assert.True(runs.Single(run => run.Text == "soft").Italic);
        Assert.True(runs.Single(run => run.Text == "gone").Strikethrough);
        Assert.Equal("https://example.com", runs.Single(run => run.Text == "a link").Hyperlink);
        // A javascript: link keeps its text "bad" but loses the hyperlink.
        Assert.Null(runs.Single(run => run.Text == "bad").Hyperlink);
        // The entity &amp; is decoded into a single "&" run.
        Assert.Single(runs, run => run.Text == "&");
        Assert.Equal("https://example.org", runs.Single(run => run.Text == "https://example.org").Hyperlink);
        Assert.True(blocks[2].IsChecked);
        Assert.Equal("done", blocks[2].Runs[0].Text);
        // The two-space indent under a bullet gives the nested numbered item IndentLevel 1.
        Assert.Equal(1, blocks[4].IndentLevel);
        Assert.Equal("csharp", blocks[6].Payload!.Language);
        Assert.Equal("var x = 1;", blocks[6].Runs[0].Text);
        Assert.True(RichTextDocumentCodec.Deserialize(RichTextDocumentCodec.Serialize(document)).IsSupported);
        // An empty Markdown string still yields one block.
        Assert.Single(MarkdownDocumentCodec.Parse("").Blocks);
    }

    [Theory]
    [InlineData("## Title", true)]
    [InlineData("text\n- [ ] task", true)]
    [InlineData("> quote", true)]
    [InlineData("```", true)]
    [InlineData("#tag and plain words", false)]
    [InlineData("   ", false)]
    public void MarkdownIsRecognised(string text, bool expected)
    {
        Assert.Equal(expected, MarkdownDocumentCodec.LooksLikeMarkdown(text));
    }
}
