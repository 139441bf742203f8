/*
 * Records for outline entries and find matches; BlockIndex defaults to -1.
 */
namespace Roost.Core.Models;

public sealed record RichOutlineItem(string BlockId, string Title, int Level);

public sealed record RichFindMatch(string BlockId, int RunIndex, int Start, int Length, string Preview, int BlockIndex = -1);
