using System.Text.Json;
using ManagedCommon;
using Wox.Plugin;

namespace ProfilePorter.Tests;

/// <summary>The plugin as the launcher stand-in loads it, with the app and link-opener stand-ins.</summary>
public sealed class MainTests : IDisposable
{
    /// <summary>
    /// Goes up five folders from the test output directory to reach the repository's stubs folder.
    /// </summary>
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
    private readonly string data = Directory.CreateTempSubdirectory().FullName;

    static MainTests() => Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));

    /// <summary>
    /// xUnit builds a new instance for each test, so every test sets its own empty data folder
    /// here; the variable applies to the whole process.
    /// </summary>
    public MainTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);

    /// <summary>
    /// Deletes recursively, including the app copy and opened.txt.
    /// </summary>
    public void Dispose() => Directory.Delete(data, true);

    /// <summary>
    /// The app sits under the data folder, so it exists only after Install has run.
    /// </summary>
    private string App => Path.Combine(data, "Microsoft", "WindowsApps", "ProfilePorter.exe");

    /// <summary>The app stand-in at the fallback path, with these profiles.</summary>
    private void Install(string profiles)
    {
        // CreateDirectory returns the existing folder if it is already there, and profiles.json is
        // written next to the executable before the executable is copied in.
        var apps = Directory.CreateDirectory(Path.GetDirectoryName(App)!).FullName;
        File.WriteAllText(Path.Combine(apps, "profiles.json"), profiles);
        File.Copy(Path.Combine(Stubs, "data", "Microsoft", "WindowsApps", "ProfilePorter.exe"), App);
    }

    /// <summary>
    /// Polls up to 100 more times at 100 ms, about ten seconds, and returns the last value even if
    /// done never held, so the caller's asserts report the state as it was.
    /// </summary>
    private static T Wait<T>(Func<T> get, Func<T, bool> done)
    {
        var value = get();
        for (var i = 0; i < 100 && !done(value); i++)
        {
            Thread.Sleep(100);
            value = get();
        }
        return value;
    }

    private static List<Result> Query(IPlugin plugin, string search, Func<List<Result>, bool> done) =>
        Wait(() => plugin.Query(new Query { Search = search }), done);

    /// <summary>
    /// While opened.txt is missing this gives an empty array and keeps waiting until the file has
    /// at least count lines.
    /// </summary>
    private string[] Opened(int count)
    {
        var file = Path.Combine(data, "opened.txt");
        return Wait(() => File.Exists(file) ? File.ReadAllLines(file) : [], lines => lines.Length >= count);
    }

    [Fact]
    public void TypedLinkOpensInTheChosenProfile()
    {
        // Only the first profile names an app, so only its row should take the app as its icon.
        Install("[{\"key\":\"a\",\"browser\":\"Chrome\",\"name\":\"Personal\",\"app\":\"" + App + "\"},{\"key\":\"b\",\"browser\":\"Firefox\",\"name\":\"Work\"}]");
        var plugin = Launcher.Load(new LauncherAPI(Theme.Dark));

        var results = Query(plugin, "youtube.com", r => r.Count == 3);

        Assert.Equal(["Open youtube.com in the right profile", "Open in Personal", "Open in Work"], results.Select(r => r.Title));
        Assert.Equal(App, results[1].IcoPath);
        Assert.Equal("Images/porter.dark.png", results[2].IcoPath);
        // Waits for the first link before pressing Shift, so the two lines in opened.txt come in a
        // known order.
        Assert.True(results[1].Action!(new ActionContext()));
        Opened(1);
        results[1].Action!(new ActionContext { SpecialKeyState = new SpecialKeyState { ShiftPressed = true } });
        Assert.Equal(["profileporter://open?url=https%3A%2F%2Fyoutube.com&profile=a", "profileporter://open?url=https%3A%2F%2Fyoutube.com&profile=a&private=1"], Opened(2));
    }

    [Fact]
    public void TypedWordsSearchAndOfferAPrivateWindow()
    {
        Install("[{\"key\":\"a\",\"browser\":\"Chrome\",\"name\":\"Personal\"},{\"key\":\"b\",\"browser\":\"Firefox\",\"name\":\"Work\"}]");
        var plugin = Launcher.Load(new LauncherAPI(Theme.Dark));

        var results = Query(plugin, "work", r => r[^1].Title == "Work");

        Assert.Equal(["Search Profile Porter for “work”", "Work"], results.Select(r => r.Title));
        // The search row has no context menu, and a profile row has only the private-window entry.
        Assert.Empty(Launcher.Menu(plugin, results[0]));
        var menu = Assert.Single(Launcher.Menu(plugin, results[1]));
        Assert.Equal("Open in a private window (Shift+Enter)", menu.Title);
        menu.Action!(new ActionContext());
        Assert.Equal(["profileporter://open?profile=b&private=1"], Opened(1));
    }

    [Fact]
    public void MissingAppOffersToGetIt()
    {
        // Nothing is installed, so one row is expected straight away and no polling is needed.
        var plugin = Launcher.Load(new LauncherAPI(Theme.Dark));

        var row = Assert.Single(plugin.Query(new Query { Search = "work" }));

        Assert.Equal("Profile Porter isn't installed", row.Title);
        row.Action!(new ActionContext());
        Assert.Equal(["https://get-the-app.example"], Opened(1));
    }

    [Fact]
    public void ProfilesThatAreNotAListShowTheParserMessage()
    {
        Install("{}");
        var plugin = Launcher.Load(new LauncherAPI(Theme.Dark));

        // Takes the message from JsonDocument itself so the test does not depend on the runtime's
        // exact wording; the error row is the second one.
        var error = Assert.ThrowsAny<InvalidOperationException>(() => JsonDocument.Parse("{}").RootElement.EnumerateArray());

        var results = Query(plugin, "work", r => r[^1].SubTitle == error.Message);

        Assert.Equal("Couldn't list your profiles", results[1].Title);
        Assert.Equal(error.Message, results[1].SubTitle);
    }

    [Fact]
    public void IconFollowsTheTheme()
    {
        var api = new LauncherAPI(Theme.Light);
        var plugin = Launcher.Load(api);

        Assert.Equal("Images/porter.light.png", Assert.Single(plugin.Query(new Query { Search = "work" })).IcoPath);
        // Only the API's theme changes and the plugin is not loaded again, so the new icon must
        // come from the theme-change event.
        api.SetTheme(Theme.Dark);
        Assert.Equal("Images/porter.dark.png", Assert.Single(plugin.Query(new Query { Search = "work" })).IcoPath);
    }
}
