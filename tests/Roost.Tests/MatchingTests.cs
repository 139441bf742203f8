/*
 * Checks title normalization, ContextRuntimeMatcher resolution over groups of matchers, and how
 * browser page identities are displayed. Group builds one context's executable matcher and title
 * matcher, the title one required unless told otherwise, and each test resolves the same window
 * against different sets of groups.
 */
using Roost.Core.Matching;
using Roost.Core.Models;

namespace Roost.Tests;

public class MatchingTests
{
    private static ContextMatcherGroup Group(Guid context, string executable, string title, bool titleRequired = true) => new(context,
    [
        new ContextMatcher { ContextId = context, Kind = MatcherKind.ProcessExecutableName, Value = executable },
        new ContextMatcher { ContextId = context, Kind = MatcherKind.NormalizedWindowTitle, Value = title, IsRequired = titleRequired },
    ]);

    [Fact]
    public void AWindowMatchesTheContextOfItsProcessAndTitle()
    {
        // Surrounding and repeated spaces and the leading mark are dropped and the rest
        // upper-cased, giving the single-spaced title asserted below.
        var title = "  ●  Quarterly   report.docx - Word ";
        var window = new WindowContextCandidate("WINWORD.EXE", title, WindowTitleNormalizer.Normalize(title));
        var report = Guid.NewGuid();
        var other = Guid.NewGuid();

        var single = ContextRuntimeMatcher.Resolve([Group(report, "winword.exe", "QUARTERLY REPORT.DOCX - WORD"), Group(other, "winword.exe", "OTHER")], window);
        // report appears in two matching groups and other in one; the ids come back once each in
        // first-seen order, and the mixed-case executable still matches.
        var ambiguous = ContextRuntimeMatcher.Resolve([Group(report, "winword.exe", window.NormalizedWindowTitle), Group(other, "WinWord.exe", window.NormalizedWindowTitle), Group(report, "winword.exe", window.NormalizedWindowTitle)], window);
        // With the title matcher not required, the executable match alone selects no context.
        var none = ContextRuntimeMatcher.Resolve([Group(report, "winword.exe", window.NormalizedWindowTitle, titleRequired: false)], window);

        Assert.Equal("QUARTERLY REPORT.DOCX - WORD", window.NormalizedWindowTitle);
        Assert.Equal(ContextMatchKind.Single, single.Kind);
        Assert.Equal(report, single.SingleContextId);
        Assert.Equal(ContextMatchKind.Ambiguous, ambiguous.Kind);
        Assert.Equal([report, other], ambiguous.MatchingContextIds);
        Assert.Null(ambiguous.SingleContextId);
        Assert.Equal(ContextMatchKind.None, none.Kind);
        // A lower-case title value does not match the normalized title, so title comparison keeps
        // case, unlike the executable comparison.
        Assert.False(ContextRuntimeMatcher.IsMatch(Group(report, "winword.exe", "quarterly report.docx - word").Matchers, window));
        Assert.Equal(string.Empty, WindowTitleNormalizer.Normalize(" \t "));
    }

    [Fact]
    public void BrowserPageIdentitiesDisplayWithoutTheirPrefixAndQueryMarker()
    {
        // A page identity needs text after the 'url:' prefix; ToDisplay drops the prefix and the
        // part from '?~' on, and returns values without the prefix unchanged.
        Assert.True(BrowserPageIdentity.IsPageIdentity("url:example.com/a"));
        Assert.False(BrowserPageIdentity.IsPageIdentity("url:"));
        Assert.Equal("example.com/a", BrowserPageIdentity.ToDisplay("url:example.com/a?~0123456789abcdef"));
        Assert.Equal("tty1", BrowserPageIdentity.ToDisplay("tty1"));
    }
}
