using System.Windows;
using global::App.Dialogs;

namespace Dialogs;

/// <summary>
/// The names the live windows call for the dark window frame; the work is done by
/// App.Dialogs.WindowFrameHelper.
/// </summary>
internal static class WindowHelper
{
    /// <summary>At start-up: every window gets the dark frame when it loads.</summary>
    public static void Run() => WindowFrameHelper.RegisterWindowLoadedHandler();

    public static void gfc(Window window) => WindowFrameHelper.ApplyDarkMode(window);

    public static void ApplyTitleBarHint(Window window) => WindowFrameHelper.ApplyDarkMode(window);

    public static void ApplyWindowStyle(Window window) => WindowFrameHelper.ApplyDarkMode(window);

    public static void Apply(Window window) => WindowFrameHelper.ApplyDarkMode(window);

    /// <summary>The MPR window's SourceInitialized hook.</summary>
    public static void Release(Window window) => WindowFrameHelper.ApplyDarkMode(window);

    /// <summary>The registration window's SourceInitialized hook.</summary>
    public static void HandleClosed(Window window) => WindowFrameHelper.ApplyDarkMode(window);
}
