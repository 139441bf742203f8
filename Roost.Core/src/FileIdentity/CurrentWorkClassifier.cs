/*
 * Maps a resolution to a CurrentWorkKind: any activating resolution is attached work, otherwise
 * the kind separates no work, an unattached file, and recovery.
 */
namespace Roost.Core.FileIdentity;

public static class CurrentWorkClassifier
{
	public static CurrentWorkKind Classify(RuntimeContextResolutionResult resolution)
	{
		ArgumentNullException.ThrowIfNull(resolution);

		if (resolution.CanActivate)
		{
			return CurrentWorkKind.AttachedContext;
		}

		return resolution.Kind switch
		{
			RuntimeContextResolutionKind.NoCandidates => CurrentWorkKind.NoWork,
			RuntimeContextResolutionKind.CurrentFileDifferentOrNew => CurrentWorkKind.DetectedUnattached,
			_ => CurrentWorkKind.RecoveryRequired
		};
	}
}
