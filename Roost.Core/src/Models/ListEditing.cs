/*
 * Edits the list structure of a RichTextDocument's blocks in place. Enter splits a list item at
 * the caret, BackspaceAtStart outdents one, Indent shifts the levels of the list items in a range,
 * and ToggleListKind switches a range between a list kind and plain paragraphs. Every change of
 * kind goes through SetListKind, which keeps the block's Type string in step with ListKind and
 * resets the checkbox. Enter and BackspaceAtStart return the new caret, or null when the index is
 * out of range or the block is not a list item.
 */
namespace Roost.Core.Models;

public static class ListEditing
{
    /// <summary>
    /// Indent stops here: an item already at this level is skipped and does not count as changed.
    /// </summary>
    public const int MaxIndentLevel = 8;

    public static bool IsListItem(RichTextBlock block) => block.ListKind != RichListKind.None;

    public static void SetListKind(RichTextBlock block, RichListKind kind)
    {
        // This is read before the assignment, because IsChecked survives only when a checklist
        // item stays a checklist; every other change of kind clears it.
        var wasChecklist = block.ListKind == RichListKind.Checklist;
        block.ListKind = kind;
        block.Type = TypeFor(block.Type, kind);
        if (kind != RichListKind.Checklist || !wasChecklist)
        {
            block.IsChecked = false;
        }
    }

    /// <summary>
    /// For None, the three list item types fall back to "paragraph", and any other type string is
    /// kept unchanged.
    /// </summary>
    public static string TypeFor(string currentType, RichListKind kind) => kind switch
    {
        RichListKind.Bullet => "bulletedListItem",
        RichListKind.Number => "numberedListItem",
        RichListKind.Checklist => "checklistItem",
        _ => currentType is "bulletedListItem" or "numberedListItem" or "checklistItem"
            ? "paragraph"
            : currentType
    };

    public static Caret? Enter(RichTextDocument document, int index, int offset)
    {
        if (!TryGetListItem(document, index, out var block))
        {
            return null;
        }

        // Enter on an empty item adds no new item: it outdents one level, or leaves the list at
        // level 0, and the caret stays on the same block.
        if (TextLength(block) == 0)
        {
            OutdentOrLeaveList(block);
            return new Caret(index, 0);
        }

        // For example, an offset of 10 on "abc" splits at 3, so the new item is empty.
        var safeOffset = Math.Clamp(offset, 0, TextLength(block));
        // The new item starts as a clone of this block and then gets its own id, an unchecked box
        // and the text after the offset; an end of int.MaxValue takes everything to the end.
        var newBlock = CloneBlock(block);
        newBlock.Id = Guid.NewGuid().ToString("N");
        newBlock.IsChecked = false;
        newBlock.Runs = SliceRuns(block.Runs, safeOffset, int.MaxValue);
        // Each half keeps at least one run, with empty text if needed, so neither block is left
        // with no runs.
        if (newBlock.Runs.Count == 0)
        {
            newBlock.Runs.Add(new RichTextRun { Text = string.Empty });
        }

        block.Runs = SliceRuns(block.Runs, 0, safeOffset);
        if (block.Runs.Count == 0)
        {
            block.Runs.Add(new RichTextRun { Text = string.Empty });
        }

        document.Blocks.Insert(index + 1, newBlock);
        return new Caret(index + 1, 0);
    }

    public static Caret? BackspaceAtStart(RichTextDocument document, int index, int offset)
    {
        // This acts only when the caret is at offset 0 of a list item.
        if (offset != 0 || !TryGetListItem(document, index, out var block))
        {
            return null;
        }

        OutdentOrLeaveList(block);
        return new Caret(index, 0);
    }

    /// <summary>
    /// The range is inclusive and clipped to the document. Only the sign of delta matters: above
    /// zero indents one level, and any other value outdents one level or, at level 0, turns the
    /// item into a plain block. For example, items at levels 8 and 0 with delta 1 give levels 8 and
    /// 1, and the result is HasListItems true, Changed true.
    /// </summary>
    public static IndentResult Indent(RichTextDocument document, int start, int end, int delta)
    {
        var hasListItems = false;
        var changed = false;
        for (var i = Math.Max(0, start); i <= end && i < document.Blocks.Count; i++)
        {
            var block = document.Blocks[i];
            if (!IsListItem(block))
            {
                continue;
            }

            hasListItems = true;
            if (delta > 0)
            {
                if (block.IndentLevel < MaxIndentLevel)
                {
                    block.IndentLevel++;
                }
                else
                {
                    continue;
                }
            }
            else if (block.IndentLevel == 0)
            {
                SetListKind(block, RichListKind.None);
            }
            else
            {
                block.IndentLevel--;
            }

            changed = true;
        }

        return new IndentResult(hasListItems, changed);
    }

    /// <summary>
    /// Only paragraphs and the three list item types take part. If every one of them already has
    /// the target kind they all become plain paragraphs, and otherwise they all take the target
    /// kind. For example, a bullet plus a paragraph toggled to Bullet become two bullets, and
    /// toggling again gives two paragraphs.
    /// </summary>
    public static void ToggleListKind(RichTextDocument document, int start, int end, RichListKind target)
    {
        var blocks = new List<RichTextBlock>();
        for (var i = Math.Max(0, start); i <= end && i < document.Blocks.Count; i++)
        {
            if (SupportsListKind(document.Blocks[i]))
            {
                blocks.Add(document.Blocks[i]);
            }
        }

        if (blocks.Count == 0)
        {
            return;
        }

        var clear = blocks.All(block => block.ListKind == target);
        foreach (var block in blocks)
        {
            SetListKind(block, clear ? RichListKind.None : target);
        }
    }

    private static void OutdentOrLeaveList(RichTextBlock block)
    {
        if (block.IndentLevel > 0)
        {
            block.IndentLevel--;
            return;
        }

        SetListKind(block, RichListKind.None);
    }

    private static bool TryGetListItem(RichTextDocument document, int index, out RichTextBlock block)
    {
        // This satisfies the out parameter; callers read the block only when the result is true.
        block = null!;
        if (index < 0 || index >= document.Blocks.Count)
        {
            return false;
        }

        block = document.Blocks[index];
        return IsListItem(block);
    }

    private static bool SupportsListKind(RichTextBlock block)
    {
        return block.Type is "paragraph" or "bulletedListItem" or "numberedListItem" or "checklistItem";
    }

    private static int TextLength(RichTextBlock block) => block.Runs.Sum(run => run.Text?.Length ?? 0);

    /// <summary>
    /// The block is wrapped in a one-block document so that the codec's Clone can copy it.
    /// </summary>
    private static RichTextBlock CloneBlock(RichTextBlock block)
    {
        var document = new RichTextDocument { Blocks = [block] };
        return RichTextDocumentCodec.Clone(document).Blocks[0];
    }

    /// <summary>
    /// Returns the characters from start up to (but not including) end, counted across the
    /// concatenated run texts, as separate runs. For example, runs "ab" and "cde" with start 1 and
    /// end 4 give "b" and "cd".
    /// </summary>
    private static List<RichTextRun> SliceRuns(IReadOnlyList<RichTextRun> runs, int start, int end)
    {
        var pieces = new List<RichTextRun>();
        var position = 0;
        foreach (var run in runs)
        {
            var text = run.Text ?? string.Empty;
            var from = Math.Max(0, start - position);
            // position is never negative, so end - position cannot overflow when end is
            // int.MaxValue.
            var to = Math.Min(text.Length, end - position);
            position += text.Length;
            if (to <= from)
            {
                continue;
            }

            // The run is cloned through CloneBlock and only its text is then replaced.
            var piece = CloneBlock(new RichTextBlock { Runs = [run] }).Runs[0];
            piece.Text = text[from..to];
            pieces.Add(piece);
        }

        return pieces;
    }

    public readonly record struct IndentResult(bool HasListItems, bool Changed);

    public readonly record struct Caret(int BlockIndex, int Offset);
}
