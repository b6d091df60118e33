/*
 * Reads the browser profiles from the installed Profile Porter app and turns each PowerToys Run
 * query into rows built by Porter.Results, each row carrying a profileporter link that the shell
 * opens when the row is chosen. Init keeps the context, follows theme changes for the icon and
 * starts a background read of the profiles. Query never waits on that read: it starts a new one
 * when the last successful read is over a minute old, then answers with the list it already holds.
 * The background task and Query share the profiles list, the problem text and the read time.
 */
using System.Diagnostics;
using System.Text.Json;
using ManagedCommon;
using Microsoft.Win32;
using Wox.Plugin;
using Wox.Plugin.Logger;

namespace ProfilePorter.PowerToys;

/// <summary>
/// Profile Porter in PowerToys Run: open a link in the right browser profile, open a
/// profile's window, or search your sites and pages. Presentation only – the Profile Porter app
/// does the opening.
/// </summary>
public class Main : IPlugin, IContextMenu, IDisposable
{
    public static string PluginID => "5C0F3A1E7D2B4E8A9C6B1F0D3E2A7B45";

    public string Name => "Profile Porter";

    public string Description => "Open links in the right browser profile, a window of a profile, or search your sites and pages.";

    private PluginInitContext? context;
    private string icon = "Images/porter.dark.png";

    private List<PorterProfile> profiles = [];
    /// <summary>
    /// Set only after a successful read, so after a failed read every later query starts another
    /// read.
    /// </summary>
    private DateTime readAt = DateTime.MinValue;
    /// <summary>
    /// This is 1 while a background read runs, so at most one read is in flight at a time.
    /// </summary>
    private int reading;
    /// <summary>
    /// This holds the message from the last failed read and is cleared by a successful one.
    /// </summary>
    private string? problem;

    public void Init(PluginInitContext context)
    {
        this.context = context;
        context.API.ThemeChanged += OnThemeChanged;
        UpdateIcon(context.API.GetCurrentTheme());
        Refresh();
    }

    public List<Result> Query(Query query)
    {
        if (DateTime.UtcNow - readAt > TimeSpan.FromMinutes(1))
            Refresh();
        // The registry is checked on every query, so installing the app takes effect without a
        // restart.
        if (App() is null)
            return [new Result
            {
                Title = "Profile Porter isn't installed",
                SubTitle = "Get it at get-the-app.example, then run it once",
                IcoPath = icon,
                Action = _ => Send("https://get-the-app.example"),
            }];

        var search = query.Search ?? "";

        // What's on the clipboard comes along when there's nothing to find, so a result can
        // open the link in a profile's window.
        var copied = search.Trim() == "" ? ClipboardText() : null;

        var results = Porter.Results(search, profiles, copied)
            .Select(Row).ToList();

        // A score of 0 places this row below the rows from Results, whose scores count down from
        // 1000.
        if (problem is not null && profiles.Count == 0)
            results.Add(new Result
            {
                Title = "Couldn't list your profiles",
                SubTitle = problem,
                IcoPath = icon,
                Score = 0,
                Action = _ => false,
            });
        return results;
    }

    /// <summary>
    /// A profile row's Icon is the path of its browser app. When that path is empty or the file is
    /// missing, the row shows the plugin icon instead.
    /// </summary>
    private Result Row(PorterItem item) => new()
    {
        Title = item.Title,
        SubTitle = item.SubTitle,
        IcoPath = !string.IsNullOrEmpty(item.Icon) && File.Exists(item.Icon) ? item.Icon : icon,
        Score = item.Score,
        ContextData = item,
        Action = c => Send(item.PrivateLink is not null && c.SpecialKeyState.ShiftPressed ? item.PrivateLink : item.Link),
    };

    public List<ContextMenuResult> LoadContextMenus(Result selectedResult)
    {
        // Rows without a private link get no menu. These are the right-profile, search and panel
        // rows.
        if (selectedResult.ContextData is not PorterItem item || item.PrivateLink is null)
            return [];
        return
        [
            new()
            {
                PluginName = Name,
                Title = "Open in a private window (Shift+Enter)",
                FontFamily = "Segoe Fluent Icons,Segoe MDL2 Assets",
                Glyph = "\uE727",
                AcceleratorKey = System.Windows.Input.Key.Enter,
                AcceleratorModifiers = System.Windows.Input.ModifierKeys.Shift,
                Action = _ => Send(item.PrivateLink),
            },
        ];
    }

    private static bool Send(string link)
    {
        try
        {
            // Shell execution hands the link to whatever handles its scheme. A failure returns
            // false instead of throwing.
            using var process = Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static string? App()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\profileporter\shell\open\command");
            var command = key?.GetValue("") as string;
            if (!string.IsNullOrEmpty(command))
            {
                // For a command such as "C:\P\ProfilePorter.exe" "%1", the path is the text
                // between the first two quotes. An unquoted command is cut at its first space.
                // With no closing quote, Math.Max makes the path empty, so the existence check
                // fails.
                var path = command.StartsWith('"')
                    ? command.Substring(1, Math.Max(0, command.IndexOf('"', 1) - 1))
                    : command.Split(' ')[0];
                if (File.Exists(path))
                    return path;
            }
        }
        catch (Exception)
        {
        }
        var fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "ProfilePorter.exe");
        return File.Exists(fallback) ? fallback : null;
    }

    /// <summary>
    /// The profiles, read in the background, so the launcher never waits on them. Once is
    /// enough for a while.
    /// </summary>
    private void Refresh()
    {
        // Exchange returns the old value, so only the caller that found 0 goes on.
        if (Interlocked.Exchange(ref reading, 1) == 1)
            return;
        Task.Run(() =>
        {
            try
            {
                var app = App();
                if (app is null)
                    return;
                using var process = Process.Start(new ProcessStartInfo(app, "--profiles")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8,
                });
                // Reading starts before the wait, so a full output pipe cannot keep the process
                // from exiting.
                var output = process!.StandardOutput.ReadToEndAsync();
                // The process gets 10 seconds to exit, then the output gets 1 more second to
                // finish.
                if (!process.WaitForExit(10000) || !output.Wait(1000))
                {
                    problem = "Profile Porter didn't answer";
                    return;
                }
                // The whole list is swapped rather than changed in place. If parsing throws, the
                // old profiles stay and the error becomes the problem text.
                profiles = Parse(output.Result);
                problem = null;
                readAt = DateTime.UtcNow;
            }
            catch (Exception error)
            {
                problem = error.Message;
            }
            finally
            {
                // This runs on every path, including the early returns, so a later Refresh can
                // start again.
                Interlocked.Exchange(ref reading, 0);
            }
        });
    }

    private static List<PorterProfile> Parse(string json)
    {
        var profiles = new List<PorterProfile>();
        using var document = JsonDocument.Parse(json);
        // A root that is not an array throws here, and Refresh reports that as the problem.
        foreach (var element in document.RootElement.EnumerateArray())
        {
            // A missing property, or one that is not a string, becomes "".
            string Get(string name) => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
            profiles.Add(new PorterProfile
            {
                Key = Get("key"),
                Browser = Get("browser"),
                Name = Get("name"),
                Email = Get("email"),
                Label = Get("label"),
                App = Get("app"),
            });
        }
        return profiles;
    }

    private static string? ClipboardText()
    {
        string? text = null;
        // The clipboard is read on its own STA thread.
        var thread = new Thread(() =>
        {
            try
            {
                if (System.Windows.Clipboard.ContainsText())
                    text = System.Windows.Clipboard.GetText();
            }
            catch (Exception)
            {
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // If the thread takes longer than 200 ms, text is returned while it may still be null.
        thread.Join(200);
        return text;
    }

    private void UpdateIcon(Theme theme) =>
        icon = theme is Theme.Light or Theme.HighContrastWhite ? "Images/porter.light.png" : "Images/porter.dark.png";

    private void OnThemeChanged(Theme oldTheme, Theme newTheme) => UpdateIcon(newTheme);

    public void Dispose()
    {
        // This unsubscribes from the handler that Init added.
        if (context is not null)
            context.API.ThemeChanged -= OnThemeChanged;
        GC.SuppressFinalize(this);
    }
}
