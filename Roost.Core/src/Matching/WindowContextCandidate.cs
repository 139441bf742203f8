/*
 * Window facts used for matching: executable name, raw title and normalized title.
 */
namespace Roost.Core.Matching;

public sealed record WindowContextCandidate(
    string ProcessExecutableName,
    string VisibleWindowTitle,
    string NormalizedWindowTitle);
