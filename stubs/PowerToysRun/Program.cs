// Stand-in for the PowerToys Run launcher: it loads the plugin as the launcher does, then runs
// one query from the command line: "<typed text>" [<row> [shift|menu]].
using System.Reflection;
using System.Text.Json;
using ManagedCommon;
using Wox.Plugin;

var plugin = Launcher.Load(new LauncherAPI(Enum.Parse<Theme>(Environment.GetEnvironmentVariable("PORTER_THEME") ?? "Dark")));
// The launcher starts plugins long before anyone types.
Thread.Sleep(1000);
try
{
    var results = plugin.Query(new Query { Search = args.ElementAtOrDefault(0) ?? "" }).OrderByDescending(r => r.Score).ToList();
    for (var i = 0; i < results.Count; i++)
    {
        Console.WriteLine($"{i + 1}. {results[i].Title}\n   {results[i].SubTitle}\n   {results[i].IcoPath}");
        foreach (var entry in Launcher.Menu(plugin, results[i]))
            Console.WriteLine($"   > {entry.Title}");
    }
    if (args.Length > 1)
    {
        var row = results[int.Parse(args[1]) - 1];
        var how = args.ElementAtOrDefault(2);
        var context = new ActionContext { SpecialKeyState = new SpecialKeyState { ShiftPressed = how == "shift" } };
        var done = how == "menu" ? Launcher.Menu(plugin, row)[0].Action!(context) : row.Action!(context);
        Console.WriteLine($"Action returned {done}");
    }
}
catch (Exception error)
{
    Console.WriteLine($"{plugin.Name} failed: {error.Message}");
}

public static class Launcher
{
    /// <summary>Loads what plugin.json names, creates its IPlugin and calls Init.</summary>
    public static IPlugin Load(IPublicAPI api)
    {
        using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "plugin.json")));
        var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, manifest.RootElement.GetProperty("ExecuteFileName").GetString()!));
        var plugin = (IPlugin)Activator.CreateInstance(assembly.GetTypes().Single(typeof(IPlugin).IsAssignableFrom))!;
        plugin.Init(new PluginInitContext { API = api });
        return plugin;
    }

    public static List<ContextMenuResult> Menu(IPlugin plugin, Result row) =>
        plugin is IContextMenu menu ? menu.LoadContextMenus(row) : [];
}

/// <summary>The launcher's side of the plugin API; the theme can be changed, as the user does.</summary>
public class LauncherAPI(Theme theme) : IPublicAPI
{
    public event Action<Theme, Theme>? ThemeChanged;

    public Theme GetCurrentTheme() => theme;

    public void SetTheme(Theme newTheme)
    {
        var oldTheme = theme;
        theme = newTheme;
        ThemeChanged?.Invoke(oldTheme, newTheme);
    }
}
