/*
 * Stores a note window's position, size, monitor and open state, keyed by NoteId; defaults place a
 * 340 by 260 window at 120, 120.
 */
namespace Roost.Core.Models;

public sealed class NoteWindowPlacement
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid NoteId { get; set; }
    public double Left { get; set; } = 120;
    public double Top { get; set; } = 120;
    public double Width { get; set; } = 340;
    public double Height { get; set; } = 260;
    public string? MonitorDeviceName { get; set; }
    public bool WasOpen { get; set; }
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}
