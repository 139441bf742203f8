/*
 * Value-equal record that returns parent and child documents, a reference block and a title
 * together.
 */
namespace Roost.Core.Models;

public sealed record SubnoteExtractionResult(
    RichTextDocument Parent,
    RichTextDocument Child,
    RichTextBlock Reference,
    string Title);
