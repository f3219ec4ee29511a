/*
 * Gives every WPF window a dark title bar once it loads, by setting the DWM immersive dark-mode
 * attribute on its handle and then making Windows redraw the frame. RegisterWindowLoadedHandler
 * must run before windows load. OnWindowLoaded then calls ApplyDarkMode followed by RefreshFrame,
 * and both return quietly on a missing handle or any exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace App.Dialogs;

internal static class WindowFrameHelper
{
    private const int DwmUseImmersiveDarkModeLegacy = 19;
    private const int DwmUseImmersiveDarkMode = 20;
    private const uint SwpNoSize = 1u;
    private const uint SwpNoMove = 2u;
    private const uint SwpNoZOrder = 4u;
    private const uint SwpNoActivate = 16u;
    private const uint SwpFrameChanged = 32u;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int width, int height, uint flags);

    /// <summary>모든 창이 로드될 때 어두운 제목 표시줄을 적용한다.</summary>
    public static void RegisterWindowLoadedHandler()
    {
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoaded));
    }

    /// <summary>
    /// The combined flags are 1|2|4|16|32 = 55. They keep size, position, z-order and activation
    /// unchanged and only make the non-client frame recalculate, so the attribute change shows at
    /// once.
    /// </summary>
    private static void RefreshFrame(Window window)
    {
        try
        {
            var handle = new WindowInteropHelper(window).Handle;
            if (handle != IntPtr.Zero)
            {
                SetWindowPos(handle, IntPtr.Zero, 0, 0, 0, 0,
                    SwpNoSize | SwpNoMove | SwpNoZOrder | SwpNoActivate | SwpFrameChanged);
            }
        }
        catch
        {
        }
    }

    public static void ApplyDarkMode(Window window)
    {
        try
        {
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }

            var enabled = 1;
            // A nonzero HRESULT from attribute 20 triggers a retry with attribute 19, and the
            // result of the retry is ignored.
            if (DwmSetWindowAttribute(handle, DwmUseImmersiveDarkMode, ref enabled, sizeof(int)) != 0)
            {
                DwmSetWindowAttribute(handle, DwmUseImmersiveDarkModeLegacy, ref enabled, sizeof(int));
            }
        }
        catch
        {
        }
    }

    private static void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is Window window)
        {
            ApplyDarkMode(window);
            RefreshFrame(window);
        }
    }
}
