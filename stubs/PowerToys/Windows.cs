// Stand-in for the few WPF types the plugin uses. There is no desktop clipboard here.
namespace System.Windows
{
    public static class Clipboard
    {
        public static bool ContainsText() => throw new PlatformNotSupportedException("There is no desktop clipboard here.");

        public static string GetText() => throw new PlatformNotSupportedException("There is no desktop clipboard here.");
    }
}

namespace System.Windows.Input
{
    public enum Key
    {
        Enter,
    }

    public enum ModifierKeys
    {
        Shift,
    }
}
