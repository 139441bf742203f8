/*
 * Drives ListEditing's list edits on a RichTextDocument and checks note display defaults and style
 * ids. Each list test builds blocks with Item, runs several edits in a row on the same document
 * and saves intermediate values in locals, since later edits change the same blocks. Positions are
 * block indexes with a caret offset or a block range; in these tests a position past the end or
 * outside a list gives null or a no-change result.
 */
using Roost.Core.Models;

namespace Roost.Tests;

public class ListAndDisplayTests
{
    /// <summary>
    /// Type comes from TypeFor so the type string and ListKind agree the way ListEditing itself
    /// sets them.
    /// </summary>
    private static RichTextBlock Item(string text, RichListKind kind, int indent = 0) => new()
    {
        Type = ListEditing.TypeFor("paragraph", kind),
        ListKind = kind,
        IndentLevel = indent,
        Runs = [new RichTextRun { Text = text }],
    };

    [Fact]
    public void EnterSplitsAListItemAndLeavesTheListOnAnEmptyOne()
    {
        var checklist = Item("buy milk", RichListKind.Checklist, 1);
        checklist.IsChecked = true;
        var document = new RichTextDocument { Blocks = [checklist, new RichTextBlock { Runs = [new RichTextRun { Text = "plain" }] }] };

        // Enter at offset 4 of 'buy milk' splits it into 'buy ' and 'milk'; the new item keeps
        // indent 1 but starts unchecked, and the caret lands at its start.
        var caret = ListEditing.Enter(document, 0, 4);
        var split = (document.Blocks[1].Runs[0].Text, document.Blocks[1].IsChecked, document.Blocks[1].IndentLevel);
        // Empties the new item so the next Enter acts on an empty list item.
        document.Blocks[1].Runs = [new RichTextRun()];
        // On an empty item at level 1, Enter first outdents to 0; the second Enter at level 0
        // turns it into a plain paragraph.
        var outdent = ListEditing.Enter(document, 1, 0);
        var outdentedLevel = document.Blocks[1].IndentLevel;
        ListEditing.Enter(document, 1, 0);

        Assert.Equal(new ListEditing.Caret(1, 0), caret);
        Assert.Equal(("milk", false, 1), split);
        Assert.Equal(new ListEditing.Caret(1, 0), outdent);
        Assert.Equal(0, outdentedLevel);
        Assert.Equal("buy ", document.Blocks[0].Runs[0].Text);
        Assert.True(document.Blocks[0].IsChecked);
        Assert.Equal("paragraph", document.Blocks[1].Type);
        Assert.Equal(RichListKind.None, document.Blocks[1].ListKind);
        // Block 2 is the plain paragraph and index 9 is past the end, so both return null.
        Assert.Null(ListEditing.Enter(document, 2, 0));
        Assert.Null(ListEditing.Enter(document, 9, 0));
    }

    [Fact]
    public void BackspaceAtTheStartOutdentsThenLeavesTheList()
    {
        var document = new RichTextDocument { Blocks = [Item("one", RichListKind.Number, 1)] };

        // Offset 2 is not at the start, so nothing changes; the two calls at offset 0 first
        // outdent 1 to 0, then leave the list.
        var notAtStart = ListEditing.BackspaceAtStart(document, 0, 2);
        ListEditing.BackspaceAtStart(document, 0, 0);
        var indent = document.Blocks[0].IndentLevel;
        ListEditing.BackspaceAtStart(document, 0, 0);

        Assert.Null(notAtStart);
        Assert.Equal(0, indent);
        Assert.Equal("paragraph", document.Blocks[0].Type);
    }

    [Fact]
    public void IndentStopsAtTheCapAndOutdentLeavesTheList()
    {
        // Block 0 starts at MaxIndentLevel, block 1 is plain and block 2 is a bullet at level 0.
        var document = new RichTextDocument { Blocks = [Item("a", RichListKind.Bullet, ListEditing.MaxIndentLevel), new RichTextBlock(), Item("b", RichListKind.Bullet)] };

        // Read against the three results, the first flag tells whether the range held a list item
        // and the second whether a level changed. The range 0 to 5 runs past the three blocks and
        // still raises block 2 to level 1, so the two outdents take it to 0 and then out of the
        // list.
        var capped = ListEditing.Indent(document, 0, 0, 1);
        var indented = ListEditing.Indent(document, 0, 5, 1);
        var plain = ListEditing.Indent(document, 1, 1, 1);
        ListEditing.Indent(document, 2, 2, -1);
        ListEditing.Indent(document, 2, 2, -1);

        Assert.Equal(new ListEditing.IndentResult(true, false), capped);
        Assert.Equal(new ListEditing.IndentResult(true, true), indented);
        Assert.Equal(new ListEditing.IndentResult(false, false), plain);
        Assert.Equal(ListEditing.MaxIndentLevel, document.Blocks[0].IndentLevel);
        Assert.Equal(RichListKind.None, document.Blocks[2].ListKind);
    }

    [Fact]
    public void ListKindsToggleAcrossASelection()
    {
        var checkedItem = Item("a", RichListKind.Checklist);
        checkedItem.IsChecked = true;
        var document = new RichTextDocument { Blocks = [checkedItem, new RichTextBlock(), new RichTextBlock { Type = "heading" }] };

        // The first toggle makes the first two blocks checklist items and keeps block 0 checked;
        // toggling again while both are checklists clears the kind, leaving block 1 a paragraph,
        // and the heading at index 2 stays a heading.
        ListEditing.ToggleListKind(document, 0, 2, RichListKind.Checklist);
        var allChecklist = document.Blocks.Take(2).All(block => block.Type == "checklistItem");
        var keptChecked = document.Blocks[0].IsChecked;
        ListEditing.ToggleListKind(document, 0, 2, RichListKind.Checklist);
        // checkedItem is the same object as block 0; switching it to Number gives the numbered
        // type and clears IsChecked.
        ListEditing.SetListKind(checkedItem, RichListKind.Number);

        Assert.True(allChecklist);
        Assert.True(keptChecked);
        Assert.Equal("heading", document.Blocks[2].Type);
        Assert.Equal("paragraph", document.Blocks[1].Type);
        Assert.Equal("numberedListItem", checkedItem.Type);
        Assert.False(checkedItem.IsChecked);
    }

    [Fact]
    public void NotesGetDisplayDefaultsAndStyleIdsAreNormalized()
    {
        // ForNote copies the note's id and creation time and defaults to floating with offsets of
        // 16 and the Neutral style. Normalize lower-cases a known id and maps an unknown one to
        // Neutral; the standalone scope is 'general' without a context and the context id in D
        // format with one.
        var note = new RoostNote { CreatedUtc = new DateTimeOffset(2026, 2, 1, 0, 0, 0, TimeSpan.Zero) };
        var context = Guid.NewGuid();

        var settings = NoteDisplaySettings.ForNote(note);

        Assert.Equal((note.Id, NotePresentationMode.Floating, 16d, 16d), (settings.NoteId, settings.PresentationMode, settings.HorizontalAnchorOffset, settings.VerticalAnchorOffset));
        Assert.Equal(note.CreatedUtc, settings.CreatedUtc);
        Assert.Equal(NoteVisualStyleIds.Neutral, settings.VisualStyleId);
        Assert.Equal("classic-pink", NoteVisualStyleIds.Normalize("Classic-Pink"));
        Assert.Equal(NoteVisualStyleIds.Neutral, NoteVisualStyleIds.Normalize("plaid"));
        Assert.Equal(13, NoteVisualStyleIds.All.Count);
        Assert.Equal("general", new LastUsedStandaloneNote().Scope);
        Assert.Equal(context.ToString("D"), new LastUsedStandaloneNote { ContextId = context }.Scope);
    }
}
