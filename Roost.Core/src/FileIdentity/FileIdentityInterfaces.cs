namespace Roost.Core.FileIdentity;

/// <summary>
/// Tells whether the target of a session-only resolution is still open. The registry's caller
/// hands it in.
/// </summary>
public interface ITargetLivenessProbe
{
    TargetLivenessState Probe(TemporaryTargetResolution entry);
}

/// <summary>
/// Takes a point-in-time identity snapshot of the file at a path.
/// </summary>
public interface IFileIdentityAcquisitionService
{
    FileIdentitySnapshot Acquire(string path);
}

/// <summary>
/// Finds where a file with a stored identity lives now, or null when it cannot be found.
/// </summary>
public interface IFileIdentityPathResolver
{
    string? ResolveCurrentPath(FileIdentitySnapshot storedIdentity);
}
