/*
 * Splits a note into search units: a title unit, a context unit from the given display name, then
 * body units. Plain notes, and rich text the codec cannot read, give one body unit holding
 * note.Text. Readable rich text gives one unit per block, holding that block's plain text. Blank
 * units are left out at each step.
 */
using Roost.Core.Models;

namespace Roost.Core.Search;

public static class NoteSearchUnitBuilder
{
    private const string TitleUnitId = "title";
    private const string ContextUnitId = "context";

    public static IReadOnlyList<NoteSearchUnitEntry> Build(RoostNote note, string? contextDisplayName)
    {
        ArgumentNullException.ThrowIfNull(note);

        var units = new List<NoteSearchUnitEntry>();
        if (!string.IsNullOrWhiteSpace(note.Title))
        {
            units.Add(new NoteSearchUnitEntry(
                NoteId: note.Id,
                UnitId: TitleUnitId,
                UnitType: NoteSearchUnitType.Title,
                SearchText: note.Title.Trim()));
        }

        if (!string.IsNullOrWhiteSpace(contextDisplayName))
        {
            units.Add(new NoteSearchUnitEntry(
                NoteId: note.Id,
                UnitId: ContextUnitId,
                UnitType: NoteSearchUnitType.Context,
                SearchText: contextDisplayName.Trim()));
        }

        units.AddRange(BuildBodyUnits(note));
        return units;
    }

    private static IEnumerable<NoteSearchUnitEntry> BuildBodyUnits(RoostNote note)
    {
        if (note.ContentFormat != NoteContentFormat.RichText)
        {
            // The plain text is kept untrimmed under the fixed id "plain-root".
            return !string.IsNullOrWhiteSpace(note.Text)
                ? [new NoteSearchUnitEntry(note.Id, "plain-root", NoteSearchUnitType.BodyBlock, note.Text)]
                : [];
        }

        var result = RichTextDocumentCodec.Deserialize(note.FormattedContent);
        if (!result.IsSupported || result.Document is null)
        {
            // If the rich content cannot be read, the note's plain text is used under
            // "unsupported-root".
            return !string.IsNullOrWhiteSpace(note.Text)
                ? [new NoteSearchUnitEntry(note.Id, "unsupported-root", NoteSearchUnitType.BodyBlock, note.Text)]
                : [];
        }

        // Each block is cloned into its own one-block document so ToPlainText renders just that
        // block; the block's id becomes the unit id.
        return RichTextDocumentCodec.EnumerateBlocks(result.Document)
            .Select(block => new NoteSearchUnitEntry(
                NoteId: note.Id,
                UnitId: block.Id,
                UnitType: NoteSearchUnitType.BodyBlock,
                SearchText: RichTextDocumentCodec.ToPlainText(new RichTextDocument {Blocks = [RichTextDocumentCodec.Clone(new RichTextDocument {Blocks = [block]}).Blocks[0]]})))
            .Where(entry => !string.IsNullOrWhiteSpace(entry.SearchText));
    }
}
