namespace ProfilePorter.PowerToys;

/// <summary>A browser profile, as `ProfilePorter --profiles` describes it.</summary>
public sealed class PorterProfile
{
    public string Key;
    public string Browser;
    public string Name;
    public string Email;
    public string Label;
    public string App;
}

/// <summary>One row in the list.</summary>
public sealed class PorterItem
{
    public string Title;
    public string SubTitle;

    /// <summary>What opens in a normal window of the profile.</summary>
    public string Link;

    /// <summary>What opens in a private window of the profile, or `null` where there is none.</summary>
    public string PrivateLink;

    public string Icon;
    public int Score;
}

/// <summary>
/// What PowerToys Run shows, as a function of what was typed and which profiles there
/// are, kept apart from the launcher so it is testable. Opening a link is the app's job, so
/// this carries the link to open rather than doing the opening.
/// </summary>
public static class Porter
{
    /// <summary>
    /// The link to open `text` as, or `null` when `text` isn't a link: a web link, or a site
    /// which opens in a secure connection, which is what a site means without its `https://`.
    /// <code>
    /// Porter.AsLink("youtube.com")                           == "https://youtube.com"
    /// Porter.AsLink("https://mail.google.com/mail/u/1/#all") == "https://mail.google.com/mail/u/1/#all"
    /// Porter.AsLink("youtube")  is null    # no domain to go to
    /// Porter.AsLink("a site with spaces") is null
    /// </code>
    /// </summary>
    public static string AsLink(string text)
    {
        // Null counts as empty, and whitespace anywhere, even inside, means not a link.
        var value = (text ?? "").Trim();
        if (value == "" || value.Any(char.IsWhiteSpace))
            return null;
        // With a scheme, the text is returned without further checks.
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return value;
        // The host ends at the first '/', '?', '#' or ':', so "youtube.com/watch?v=1" checks
        // "youtube.com", and "localhost:8080" is a single label and fails.
        var cut = value.IndexOfAny(['/', '?', '#', ':']);
        var host = (cut < 0 ? value : value[..cut]).Split('.');
        // Two or more non-empty labels of ASCII letters, digits and hyphens; "a..b" and non-ASCII
        // names fail.
        if (host.Length < 2 || host.Any(label => label == "" || !label.All(c => c < 128 && (char.IsLetterOrDigit(c) || c == '-'))))
            return null;
        return host[^1].Any(char.IsLetter) ? "https://" + value : null;
    }

    /// <summary>
    /// A `profileporter://` link, percent-encoding each value, which is what the scheme's
    /// handler reads.
    /// </summary>
    public static string Link(string action, params string[] nameValues)
    {
        var query = new List<string>();
        for (var i = 0; i + 1 < nameValues.Length; i += 2)
        {
            if (string.IsNullOrEmpty(nameValues[i + 1]))
                continue;
            query.Add(nameValues[i] + "=" + Uri.EscapeDataString(nameValues[i + 1]));
        }
        return "profileporter://" + action + (query.Count > 0 ? "?" + string.Join("&", query) : "");
    }

    /// <summary>What is set in the search box, or what is on the clipboard, as rows.</summary>
    public static List<PorterItem> Results(string search, List<PorterProfile> profiles, string copied)
    {
        var typed = (search ?? "").Trim();
        var items = new List<PorterItem>();

        if (AsLink(typed) is { } link)
        {
            // A link: open it where Profile Porter says it belongs, or in a profile's window.
            items.Add(new PorterItem
            {
                Title = "Open " + Short(link) + " in the right profile",
                SubTitle = "Profile Porter picks the profile you use the site in",
                Link = Link("open", "url", link),
            });
            foreach (var profile in profiles)
                items.Add(new PorterItem
                {
                    Title = "Open in " + profile.Name,
                    SubTitle = Who(profile) + " · Shift+Enter: a private window",
                    Link = Link("open", "url", link, "profile", profile.Key),
                    PrivateLink = Link("open", "url", link, "profile", profile.Key, "private", "1"),
                    Icon = profile.App,
                });
        }
        else
        {
            // With nothing typed there are no words, and All over none is true, so every profile
            // is listed.
            var words = typed.ToLowerInvariant().Split([' '], StringSplitOptions.RemoveEmptyEntries);
            if (typed != "")
                items.Add(new PorterItem
                {
                    Title = "Search Profile Porter for “" + typed + "”",
                    SubTitle = "The panel, with the sites and pages that match and the profile each is used in",
                    Link = Link("search", "q", typed),
                });

            // A bare address on the clipboard, where there is no search: offer a profile's
            // window, and opening the copied link there.
            var copiedLink = typed == "" ? AsLink(copied) : null;

            foreach (var profile in profiles)
            {
                // Each word must appear somewhere in the name, browser, email or label, in any
                // order; "work chr" matches a Chrome profile labelled Work.
                var haystack = (profile.Name + " " + profile.Browser + " " + profile.Email + " " + profile.Label).ToLowerInvariant();
                if (!words.All(haystack.Contains))
                    continue;
                items.Add(copiedLink is null
                    ? new PorterItem
                    {
                        Title = profile.Name,
                        SubTitle = "A window of this profile · " + Who(profile),
                        Link = Link("open", "profile", profile.Key),
                        PrivateLink = Link("open", "profile", profile.Key, "private", "1"),
                        Icon = profile.App,
                    }
                    : new PorterItem
                    {
                        Title = profile.Name,
                        SubTitle = "Open the copied link, " + Short(copiedLink) + ", in " + Who(profile),
                        Link = Link("open", "url", copiedLink, "profile", profile.Key),
                        PrivateLink = Link("open", "url", copiedLink, "profile", profile.Key, "private", "1"),
                        Icon = profile.App,
                    });
            }

            if (typed == "")
                items.Add(new PorterItem
                {
                    Title = "Open Profile Porter",
                    SubTitle = "The panel: your sites and the profile each is used in",
                    Link = Link("panel"),
                });
        }

        // PowerToys Run orders results by score, so the score keeps the order they came in.
        for (var i = 0; i < items.Count; i++)
            items[i].Score = 1000 - i;
        return items;
    }

    private static string Short(string link)
    {
        var host = link.IndexOf("://", StringComparison.Ordinal);
        var shown = host < 0 ? link : link[(host + 3)..];
        // The scheme is dropped, and anything over 60 characters becomes its first 57 plus an
        // ellipsis, 58 in all.
        return shown.Length <= 60 ? shown : shown[..57] + "…";
    }

    /// <summary>
    /// The email part is left out when it is empty.
    /// </summary>
    private static string Who(PorterProfile profile) =>
        profile.Browser + (string.IsNullOrEmpty(profile.Email) ? "" : " · " + profile.Email);
}
