/*
 * Unit tests for Porter's static helpers, which need neither the launcher nor the app. AsLink
 * decides whether typed text is a site or link, Link builds profileporter URLs, and Results turns
 * the typed text and the profiles into rows with titles, links, private links and scores. The
 * third argument of Results is null except where a copied link is tested.
 */
using ProfilePorter.PowerToys;

namespace ProfilePorter.Tests;

public class PorterTests
{
    /// <summary>
    /// Acme has an email and a label and Home has neither, so matching must work with empty fields.
    /// </summary>
    private static readonly List<PorterProfile> Profiles =
    [
        new() { Key = "chrome-1", Browser = "Chrome", Name = "Acme", Email = "sam@acme.example", Label = "Work", App = "" },
        new() { Key = "ff", Browser = "Firefox", Name = "Home", Email = "", Label = "", App = "" },
    ];

    [Fact]
    public void AsLinkTakesSitesAndLinksOnly()
    {
        Assert.Equal("https://youtube.com/watch?v=1", Porter.AsLink("youtube.com/watch?v=1"));
        Assert.Equal("https://mail.google.com/mail/u/1/#all", Porter.AsLink("https://mail.google.com/mail/u/1/#all"));
        // Rejects text with no dot, a space, a port, an empty part between dots, non-ASCII
        // letters, or a bare IP address.
        foreach (var text in new[] { "youtube", "you tube.com", "localhost:8080", "a..b", "bücher.de", "1.2.3.4" })
            Assert.Null(Porter.AsLink(text));
    }

    [Fact]
    public void LinkEncodesValuesAndDropsEmptyOnes()
    {
        // The empty profile value is dropped, and the space and the ampersand in the value are
        // percent-encoded.
        Assert.Equal("profileporter://open?url=a%20b%26c&private=1", Porter.Link("open", "url", "a b&c", "profile", "", "private", "1"));
        Assert.Equal("profileporter://panel", Porter.Link("panel", "profile", ""));
    }

    [Fact]
    public void TypedLinkOffersTheRightProfileThenEachProfile()
    {
        // Spaces around the text are trimmed before it is read as a link.
        var items = Porter.Results(" youtube.com ", Profiles, null!);

        Assert.Equal(["Open youtube.com in the right profile", "Open in Acme", "Open in Home"], items.Select(i => i.Title));
        Assert.Equal("profileporter://open?url=https%3A%2F%2Fyoutube.com", items[0].Link);
        Assert.Equal("profileporter://open?url=https%3A%2F%2Fyoutube.com&profile=ff", items[2].Link);
        Assert.Equal("profileporter://open?url=https%3A%2F%2Fyoutube.com&profile=ff&private=1", items[2].PrivateLink);
        // "example.com/" is 12 characters, so 57 are shown and the ellipsis stands for the last
        // four of the 61 typed.
        var shown = "example.com/" + new string('a', 45);
        Assert.Equal("Open " + shown + "… in the right profile", Porter.Results(shown + "aaaa", [], null!)[0].Title);
    }

    [Fact]
    public void TypedWordsSearchAndKeepTheProfilesHoldingEveryWord()
    {
        // Acme matches because "work" is found in its label and "chr" in its browser; Home matches
        // neither word.
        var items = Porter.Results("work chr", Profiles, null!);

        Assert.Equal(["Search Profile Porter for “work chr”", "Acme"], items.Select(i => i.Title));
        Assert.Equal("profileporter://search?q=work%20chr", items[0].Link);
        Assert.Equal("A window of this profile · Firefox", Porter.Results("firefox", Profiles, null!)[1].SubTitle);
    }

    [Fact]
    public void NothingTypedOffersEachWindowThenThePanel()
    {
        var items = Porter.Results("", Profiles, null!);

        Assert.Equal(["Acme", "Home", "Open Profile Porter"], items.Select(i => i.Title));
        Assert.Equal("profileporter://open?profile=ff", items[1].Link);
        Assert.Equal("profileporter://open?profile=ff&private=1", items[1].PrivateLink);
        Assert.Equal("profileporter://panel", items[2].Link);
        // Scores fall by one from 1000, keeping the rows in this order.
        Assert.Equal([1000, 999, 998], items.Select(i => i.Score));
        // With nothing typed, the copied link goes into each profile's private link.
        var copied = Porter.Results("", Profiles, "youtube.com");
        Assert.Equal("profileporter://open?url=https%3A%2F%2Fyoutube.com&profile=ff&private=1", copied[1].PrivateLink);
    }
}
