// Stand-in for the PowerToys Run plugin API: only the members the plugin uses.
using ManagedCommon;
using System.Windows.Input;

namespace Wox.Plugin
{
    public interface IPlugin
    {
        string Name { get; }

        string Description { get; }

        void Init(PluginInitContext context);

        List<Result> Query(Query query);
    }

    public interface IContextMenu
    {
        List<ContextMenuResult> LoadContextMenus(Result selectedResult);
    }

    public interface IPublicAPI
    {
        event Action<Theme, Theme> ThemeChanged;

        Theme GetCurrentTheme();
    }

    public class PluginInitContext
    {
        public required IPublicAPI API { get; init; }
    }

    public class Query
    {
        public string Search { get; init; } = "";
    }

    public class Result
    {
        public string Title { get; set; } = "";

        public string SubTitle { get; set; } = "";

        public string IcoPath { get; set; } = "";

        public int Score { get; set; }

        public object? ContextData { get; set; }

        public Func<ActionContext, bool>? Action { get; set; }
    }

    public class SpecialKeyState
    {
        public bool ShiftPressed { get; init; }
    }

    public class ActionContext
    {
        public SpecialKeyState SpecialKeyState { get; init; } = new();
    }

    public class ContextMenuResult
    {
        public string PluginName { get; set; } = "";

        public string Title { get; set; } = "";

        public string FontFamily { get; set; } = "";

        public string Glyph { get; set; } = "";

        public Key AcceleratorKey { get; set; }

        public ModifierKeys AcceleratorModifiers { get; set; }

        public Func<ActionContext, bool>? Action { get; set; }
    }
}

namespace Wox.Plugin.Logger
{
    /// <summary>
    /// This stub's Log has no members, unlike PowerToys, whose Log class offers static logging
    /// methods such as Info and Exception.
    /// </summary>
    public static class Log
    {
    }
}

namespace ManagedCommon
{
    /// <summary>
    /// Only three theme values exist in this stub; the PowerToys enum also defines System and
    /// further high-contrast themes.
    /// </summary>
    public enum Theme
    {
        Light,
        Dark,
        HighContrastWhite,
    }
}
