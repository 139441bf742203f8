namespace Roost.Core.FileIdentity;

/// <summary>
/// Process identifier plus process creation timestamp. Process ID alone is not a stable key.
/// </summary>
public sealed record TargetProcessInstance(int ProcessId, DateTimeOffset StartTimeUtc);
