/*
 * Tests that UrlIdentity turns web addresses into canonical page identities, which are then stored
 * and shown through BrowserPageIdentity, and that addresses it rejects give null.
 */
using Roost.Core.Matching;
using Roost.Windows.BrowserContext;

namespace Roost.Tests;

public class UrlIdentityTests
{
    [Theory]
    [InlineData("https://www.Example.com:443/Docs/?utm_source=mail&id=7#intro", "example.com/Docs/?id=7", "example.com/Docs/")]
    [InlineData("http://app.example.com/#/inbox/3", "app.example.com#/inbox/3", "app.example.com#/inbox/3")]
    [InlineData("https://xn--bcher-kva.example/caf%C3%A9", "bücher.example/café", "bücher.example/café")]
    [InlineData("localhost:3000/", "localhost:3000", "localhost:3000")]
    public void AWebAddressBecomesAStoredPageIdentity(string address, string canonical, string display)
    {
        var normalized = UrlIdentity.Normalize(address);
        var identity = UrlIdentity.ToStorageIdentity(normalized);

        Assert.Equal(canonical, normalized);
        Assert.True(BrowserPageIdentity.IsPageIdentity(identity!));
        Assert.Equal(display, BrowserPageIdentity.ToDisplay(identity!));
    }

    [Fact]
    public void QueriesAreHashedAndNonWebAddressesAreNotStored()
    {
        var identity = UrlIdentity.ToStorageIdentity(UrlIdentity.Normalize("https://example.com/search?q=roost"));

        // A query is stored as "?~" followed by 16 hex digits, so its text is kept only as a hash.
        Assert.Matches(@"^url:example\.com/search\?~[0-9a-f]{16}$", identity);
        // A Windows path normalizes to a lower-cased file URI rather than to null.
        Assert.Equal("file:///c:/users/me/notes.txt", UrlIdentity.Normalize(@"C:\Users\Me\notes.txt"));
        // about:blank normalizes, but ToStorageIdentity still refuses to store it.
        Assert.Null(UrlIdentity.ToStorageIdentity(UrlIdentity.Normalize("about:blank#top")));
        // An address carrying user info is rejected, as are a host without a dot and a blank
        // string.
        Assert.Null(UrlIdentity.Normalize("https://user@example.com/"));
        Assert.Null(UrlIdentity.Normalize("intranet/page"));
        Assert.Null(UrlIdentity.Normalize("   "));
    }
}
