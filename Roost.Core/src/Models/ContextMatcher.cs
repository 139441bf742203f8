/*
 * Holds one matcher of a context, with its kind, value and whether it is required; Id defaults to
 * a new Guid and both timestamps to the current UTC time.
 */
namespace Roost.Core.Models;

public sealed class ContextMatcher
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid ContextId { get; set; }

    public MatcherKind Kind { get; set; }

    public string Value { get; set; } = string.Empty;

    public bool IsRequired { get; set; } = true;

    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}
