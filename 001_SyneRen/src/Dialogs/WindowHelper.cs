using System.Windows;
using global::App.Dialogs;

namespace Dialogs;

/// <summary>
/// The dark window frame the live windows ask for; the work is done by
/// App.Dialogs.WindowFrameHelper.
/// </summary>
internal static class WindowHelper
{
    /// <summary>At start-up: every window gets the dark frame when it loads.</summary>
    public static void RegisterWindowLoadedHandler() => WindowFrameHelper.RegisterWindowLoadedHandler();

    /// <summary>A window's SourceInitialized hook.</summary>
    public static void ApplyDarkMode(Window window) => WindowFrameHelper.ApplyDarkMode(window);
}
