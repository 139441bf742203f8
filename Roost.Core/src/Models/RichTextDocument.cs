/*
 * Defines a tree of blocks and text runs for a formatted note, and converts it to and from JSON
 * and plain text. Serialize and Deserialize both pass the tree through Normalize. Normalize fills
 * null lists, repairs ids, derives ListKind from Type, clamps indents and font sizes, and clears
 * hyperlinks that SafeLinkProtocols.IsSafe rejects. Deserialize reports empty input, JSON errors,
 * bad versions and unknown block types in a RichTextLoadResult and keeps the original text.
 * FromPlainText and ToPlainText turn lines into paragraph blocks and flatten the tree back into
 * lines, numbering list items as they go.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Roost.Core.Models;

public static class RichBlockTypes
{
    public const string Paragraph = "paragraph";

    public const string Heading = "heading";

    public const string BulletedListItem = "bulletedListItem";

    public const string NumberedListItem = "numberedListItem";

    public const string ChecklistItem = "checklistItem";

    public const string BlockQuote = "blockQuote";

    public const string CodeBlock = "codeBlock";

    public const string Divider = "divider";

    public const string Image = "image";

    public const string Table = "table";

    public const string SubnoteReference = "subnoteReference";

    public const string FileReference = "fileReference";

    public const string Unsupported = "unsupported";

    /// <summary>
    /// Lookups are ordinal and case-sensitive, so "Paragraph" is not a match. Unsupported is itself
    /// listed, so a block typed "unsupported" passes the check in Deserialize.
    /// </summary>
    public static readonly ISet<string> Supported = new HashSet<string>(StringComparer.Ordinal)
    {
        Paragraph,
        Heading,
        BulletedListItem,
        NumberedListItem,
        ChecklistItem,
        BlockQuote,
        CodeBlock,
        Divider,
        Image,
        Table,
        SubnoteReference,
        FileReference,
        Unsupported,
    };
}

public sealed class RichTextDocument
{
    /// <summary>
    /// Deserialize accepts versions 1 through this value. A JSON document with no "version"
    /// property keeps this initializer value and is read as current.
    /// </summary>
    public const int CurrentVersion = 2;

    public int Version { get; set; } = CurrentVersion;

    public List<RichTextBlock> Blocks { get; set; } = new();

    /// <summary>
    /// Holds JSON properties with no matching member when reading, and writes them back out, so
    /// unknown top-level fields survive a load and save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extensions { get; set; }
}

public sealed class RichBlockPayload
{
    public Guid? AssetId { get; set; }

    public Guid? NoteId { get; set; }

    public string? Title { get; set; }

    public string? Caption { get; set; }

    public string? AltText { get; set; }

    public string? LinkTarget { get; set; }

    public string? Language { get; set; }

    public string? DisplayName { get; set; }

    public string? LocalPath { get; set; }

    public string? MimeType { get; set; }

    public double? Width { get; set; }

    public double? Height { get; set; }

    /// <summary>
    /// Stays true when the JSON leaves the property out, because the initializer value is kept.
    /// </summary>
    public bool PreserveAspectRatio { get; set; } = true;

    public List<RichTableRow> Rows { get; set; } = new();

    public bool HasHeaderRow { get; set; }

    /// <summary>
    /// Keeps unknown payload fields through a round trip, in the same way as
    /// RichTextDocument.Extensions.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extensions { get; set; }
}

/// <summary>
/// One block of a document. Runs hold its inline text; Children hold nested blocks; Payload holds
/// the type-specific data of images, tables, code, sub-notes and files.
/// </summary>
public sealed class RichTextBlock
{
    /// <summary>
    /// Each new block gets 32 hex digits with no dashes. Normalize replaces blank or repeated ids
    /// anywhere in the tree.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Type { get; set; } = RichBlockTypes.Paragraph;

    public string? Style { get; set; }

    /// <summary>
    /// Normalize overwrites this for the three list block types. Other types keep whatever value
    /// was stored, so a paragraph can still carry a list kind.
    /// </summary>
    public RichListKind ListKind { get; set; }

    public bool IsChecked { get; set; }

    /// <summary>
    /// Normalize clamps this to the range 0 to 12.
    /// </summary>
    public int IndentLevel { get; set; }

    public List<RichTextRun> Runs { get; set; } = new();

    public List<RichTextBlock> Children { get; set; } = new();

    public RichBlockPayload? Payload { get; set; }
}

/// <summary>
/// A stretch of text with one set of formatting. Null font, size and colours mean the default.
/// </summary>
public sealed class RichTextRun
{
    public string Text { get; set; } = string.Empty;

    public bool Bold { get; set; }

    public bool Italic { get; set; }

    public bool Underline { get; set; }

    public bool Strikethrough { get; set; }

    public string? FontFamily { get; set; }

    /// <summary>
    /// Normalize sets values at or below 0, or above 200, to null in block runs.
    /// </summary>
    public double? FontSize { get; set; }

    public string? ForegroundColor { get; set; }

    public string? HighlightColor { get; set; }

    /// <summary>
    /// Normalize clears any value that SafeLinkProtocols.IsSafe rejects, in both block runs and
    /// table cell runs.
    /// </summary>
    public string? Hyperlink { get; set; }
}

public sealed class RichTableRow
{
    /// <summary>
    /// Normalize fills a blank id here but does not replace a repeated one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public List<RichTableCell> Cells { get; set; } = new();
}

public sealed class RichTableCell
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public List<RichTextRun> Runs { get; set; } = new();
}

public enum RichListKind
{
    None,
    Bullet,
    Number,
    Checklist,
}

/// <summary>
/// Document is null for empty input, a JSON null or a parse error. It is set but IsSupported is
/// false when the version is out of range or a block type is rejected. OriginalJson is the input,
/// or an empty string for null.
/// </summary>
public sealed record RichTextLoadResult(
    bool IsSupported,
    RichTextDocument? Document,
    string OriginalJson,
    string? Error = null,
    bool WasUpgraded = false);

public static class RichTextDocumentCodec
{
    /// <summary>
    /// Shared by Serialize, Clone and Deserialize, so every round trip uses camelCase names, omits
    /// nulls and writes enums as names.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Normalize runs on the caller's own instance, so ids, lists and links in the passed document
    /// are repaired in place and its Version is set to current.
    /// </summary>
    public static string Serialize(RichTextDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        Normalize(document);
        document.Version = RichTextDocument.CurrentVersion;
        return JsonSerializer.Serialize(document, Options);
    }

    /// <summary>
    /// Makes a deep copy through a JSON round trip, so the copy keeps the same block ids. The
    /// source is normalized too, because Serialize mutates it.
    /// </summary>
    public static RichTextDocument Clone(RichTextDocument document)
        => JsonSerializer.Deserialize<RichTextDocument>(Serialize(document), Options)
            ?? throw new InvalidOperationException("The structured Note document could not be cloned.");

    public static RichTextLoadResult Deserialize(string? json)
    {
        var original = json ?? string.Empty;
        if (string.IsNullOrWhiteSpace(json))
        {
            return new RichTextLoadResult(
                false,
                null,
                original,
                "The formatted document payload is empty.");
        }

        try
        {
            var document = JsonSerializer.Deserialize<RichTextDocument>(json, Options);
            // The JSON literal null deserializes to a null document.
            if (document is null)
            {
                return new RichTextLoadResult(
                    false,
                    null,
                    original,
                    "The formatted document payload is empty.");
            }

            // Returns the document without normalizing it. For example, version 3 yields
            // IsSupported false with the message "Structured document version 3 is not supported."
            if (document.Version is < 1 or > RichTextDocument.CurrentVersion)
            {
                return new RichTextLoadResult(
                    false,
                    document,
                    original,
                    $"Structured document version {document.Version} is not supported.");
            }

            // Captured before the version is bumped, because the filter below needs it. In an
            // upgraded document any non-paragraph block counts as unsupported. For example, a
            // version 1 document with a heading returns IsSupported false, lists "heading", and
            // has WasUpgraded true and Version 2.
            var upgraded = document.Version == 1;
            Normalize(document);
            if (upgraded)
            {
                document.Version = RichTextDocument.CurrentVersion;
            }

            // Walks nested children too, and Distinct names each rejected type once in the
            // message.
            var unsupported = document.Blocks
                .SelectMany(EnumerateSelfAndChildren)
                .Where(block => !RichBlockTypes.Supported.Contains(block.Type)
                    || upgraded && block.Type != RichBlockTypes.Paragraph)
                .Select(block => block.Type)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            return unsupported.Length == 0
                ? new RichTextLoadResult(true, document, original, null, upgraded)
                : new RichTextLoadResult(
                    false,
                    document,
                    original,
                    "The document contains unsupported blocks: " + string.Join(", ", unsupported) + ".",
                    upgraded);
        }
        catch (JsonException exception)
        {
            // Only JsonException becomes a result; any other exception propagates to the caller.
            return new RichTextLoadResult(false, null, original, exception.Message);
        }
    }

    /// <summary>
    /// "\r\n" is replaced first so it is not counted as two breaks. For example, "a\r\nb\rc"
    /// becomes three paragraphs. An empty string still splits into one empty line, so the result is
    /// one block with an empty run.
    /// </summary>
    public static RichTextDocument FromPlainText(string? text)
    {
        var normalized = (text ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');
        var document = new RichTextDocument();
        foreach (var line in normalized.Split('\n'))
        {
            document.Blocks.Add(new RichTextBlock
            {
                Runs = [new RichTextRun { Text = line }],
            });
        }

        if (document.Blocks.Count == 0)
        {
            document.Blocks.Add(new RichTextBlock());
        }

        return document;
    }

    /// <summary>
    /// Does not normalize, so ListKind is derived per block from Type. The counter runs through a
    /// top-level block and its children, and resets after any top-level block that is not numbered.
    /// For example, numbered, numbered, paragraph, numbered gives "1. ", "2. ", no prefix, then "1.
    /// ".
    /// </summary>
    public static string ToPlainText(RichTextDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var lines = new List<string>();
        var number = 1;
        foreach (var block in document.Blocks)
        {
            AppendPlainText(block, lines, ref number);
            if (block.ListKind != RichListKind.Number &&
                block.Type != RichBlockTypes.NumberedListItem)
            {
                number = 1;
            }
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Lazy, depth-first pre-order: each block comes before its children.
    /// </summary>
    public static IEnumerable<RichTextBlock> EnumerateBlocks(RichTextDocument document)
        => document.Blocks.SelectMany(EnumerateSelfAndChildren);

    private static IEnumerable<RichTextBlock> EnumerateSelfAndChildren(RichTextBlock block)
    {
        yield return block;
        foreach (var child in block.Children.SelectMany(EnumerateSelfAndChildren))
        {
            yield return child;
        }
    }

    private static void AppendPlainText(RichTextBlock block, ICollection<string> lines, ref int number)
    {
        // Runs are joined with no separator. Bullet items get no marker.
        var text = string.Concat(block.Runs.Select(run => run.Text));
        var listKind = EffectiveListKind(block);
        // The checkbox or number prefix applies only on the default path. Typed blocks such as
        // images or tables never get it.
        var prefix = listKind == RichListKind.Checklist
            ? block.IsChecked ? "[x] " : "[ ] "
            : string.Empty;
        // The counter advances whenever the effective kind is Number, even for typed blocks whose
        // prefix is discarded below.
        if (listKind == RichListKind.Number)
        {
            prefix = $"{number++}. ";
        }

        switch (block.Type)
        {
            case RichBlockTypes.Divider:
                lines.Add("---");
                break;
            case RichBlockTypes.Image:
                lines.Add(FirstNonBlank(block.Payload?.Caption, block.Payload?.AltText, block.Payload?.DisplayName, "[Image]"));
                break;
            case RichBlockTypes.Table:
                // Writes one line per row with cells separated by tabs. A missing payload or an
                // empty row list adds no lines.
                foreach (var row in block.Payload?.Rows ?? [])
                {
                    lines.Add(string.Join('\t', row.Cells.Select(cell => string.Concat(cell.Runs.Select(run => run.Text)))));
                }
                break;
            case RichBlockTypes.SubnoteReference:
                // Falls back to the block's own run text before the placeholder.
                lines.Add(FirstNonBlank(block.Payload?.Title, text, "[Embedded Note]"));
                break;
            case RichBlockTypes.FileReference:
                lines.Add(FirstNonBlank(block.Payload?.DisplayName, block.Payload?.LocalPath, "[File]"));
                break;
            default:
                lines.Add(prefix + text);
                break;
        }

        foreach (var child in block.Children)
        {
            AppendPlainText(child, lines, ref number);
        }
    }

    /// <summary>
    /// Repeats the mapping in Normalize, so plain-text export gives the same result on documents
    /// that were never normalized.
    /// </summary>
    private static RichListKind EffectiveListKind(RichTextBlock block)
        => block.Type switch
        {
            RichBlockTypes.BulletedListItem => RichListKind.Bullet,
            RichBlockTypes.NumberedListItem => RichListKind.Number,
            RichBlockTypes.ChecklistItem => RichListKind.Checklist,
            _ => block.ListKind,
        };

    /// <summary>
    /// Every caller passes a non-blank literal last, so First always finds a match.
    /// </summary>
    private static string FirstNonBlank(params string?[] values)
        => values.First(value => !string.IsNullOrWhiteSpace(value))!;

    /// <summary>
    /// Mutates the document in place. Ids are checked in pre-order, so the first block with a
    /// repeated id keeps it. For example, two blocks both with id "a": the second gets a new GUID.
    /// </summary>
    private static void Normalize(RichTextDocument document)
    {
        document.Blocks ??= [];
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var block in document.Blocks.SelectMany(EnumerateSelfAndChildren))
        {
            if (string.IsNullOrWhiteSpace(block.Id) || !ids.Add(block.Id))
            {
                block.Id = Guid.NewGuid().ToString("N");
                // Records the replacement id as well, so a later block cannot take it.
                ids.Add(block.Id);
            }

            block.Type = string.IsNullOrWhiteSpace(block.Type)
                ? RichBlockTypes.Paragraph
                : block.Type;
            block.ListKind = block.Type switch
            {
                RichBlockTypes.BulletedListItem => RichListKind.Bullet,
                RichBlockTypes.NumberedListItem => RichListKind.Number,
                RichBlockTypes.ChecklistItem => RichListKind.Checklist,
                _ => block.ListKind,
            };
            block.IndentLevel = Math.Clamp(block.IndentLevel, 0, 12);
            block.Runs ??= [];
            block.Children ??= [];
            foreach (var run in block.Runs)
            {
                run.Text ??= string.Empty;
                // Null does not match the pattern and stays null. For example, 0 and 250 become
                // null, while 12 is kept.
                if (run.FontSize is <= 0 or > 200)
                {
                    run.FontSize = null;
                }
                // IsSafe returns true for null or blank values, so empty links are left as they
                // are.
                if (!SafeLinkProtocols.IsSafe(run.Hyperlink))
                {
                    run.Hyperlink = null;
                }
            }
            if (block.Payload is not null)
            {
                block.Payload.Rows ??= [];
                foreach (var row in block.Payload.Rows)
                {
                    if (string.IsNullOrWhiteSpace(row.Id))
                    {
                        row.Id = Guid.NewGuid().ToString("N");
                    }
                    row.Cells ??= [];
                    foreach (var cell in row.Cells)
                    {
                        if (string.IsNullOrWhiteSpace(cell.Id))
                        {
                            cell.Id = Guid.NewGuid().ToString("N");
                        }
                        cell.Runs ??= [];
                        foreach (var run in cell.Runs)
                        {
                            run.Text ??= string.Empty;
                            if (!SafeLinkProtocols.IsSafe(run.Hyperlink))
                            {
                                run.Hyperlink = null;
                            }
                        }
                    }
                }
            }
        }

        // An empty document gets one empty paragraph, so a normalized document always has at least
        // one block.
        if (document.Blocks.Count == 0)
        {
            document.Blocks.Add(new RichTextBlock());
        }
    }
}
