/*
 * Value-equal immutable record pairing an id and block type with optional style, size and a bold
 * flag.
 */
using System.Collections.Immutable;

namespace Roost.Core.Models;

public sealed record RichTextStylePreset(
    string Id,
    string BlockType,
    string? BlockStyle,
    double? FontSize,
    bool Bold);
