/*
 * Lists the display monitors through user32 calls and gives them a fixed order: the primary
 * monitor first, then the rest by left edge. That order is the monitor index used to move a window
 * or to find which monitor it is on. Every public member enumerates the monitors again, so an
 * index stays valid only while the set of monitors does not change between calls. Moving a window
 * first un-maximizes it, then sets its bounds to the target work area, then maximizes it there if
 * asked.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using System.Windows;
using System.Windows.Interop;

namespace Dialogs;

internal static class MonitorHelper
{
    private const int MonitorInfoFlagPrimary = 1;
    private const uint MonitorDefaultToNearest = 2;
    private const int ShowWindowMaximize = 3;
    private const int ShowWindowRestore = 9;

    [DllImport("user32.dll", EntryPoint = "EnumDisplayMonitors")]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfo", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfoEx lpmi);

    [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

    [DllImport("user32.dll", EntryPoint = "MoveWindow")]
    private static extern bool MoveWindow(IntPtr hwnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);

    public static List<MonitorInfo> GetMonitors()
    {
        var monitors = new List<MonitorInfo>();
        // The callback adds one entry for each monitor whose info can be read, skips any that
        // fail, and returns true so enumeration goes on to the next monitor.
        MonitorEnumProc callback = (IntPtr hMonitor, IntPtr hdcMonitor, ref MonitorRect clip, IntPtr data) =>
        {
            // GetMonitorInfo needs Size set to the struct's byte size before the call.
            var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>() };
            if (GetMonitorInfo(hMonitor, ref info))
                monitors.Add(new MonitorInfo(info.WorkArea, info.MonitorArea, (info.Flags & MonitorInfoFlagPrimary) != 0));
            return true;
        };
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, callback, IntPtr.Zero);
        // Keeps the delegate reachable until enumeration has finished, because native code holds
        // only a function pointer to it.
        GC.KeepAlive(callback);
        // Example: a primary at Left 0 and secondaries at Left 1920 and -1920 get indices 0, 1
        // (-1920) and 2 (1920).
        monitors.Sort(static (a, b) =>
        {
            if (a.IsPrimary != b.IsPrimary)
                return a.IsPrimary ? -1 : 1;
            return a.Full.Left.CompareTo(b.Full.Left);
        });
        return monitors;
    }

    /// <summary>
    /// Each read enumerates all monitors again, and HasMultiple does this once more.
    /// </summary>
    public static int Count => GetMonitors().Count;
    public static bool HasMultiple => Count >= 2;

    public static void MoveToMonitor(Window window, int monitorIndex, bool maximize = true)
    {
        var monitors = GetMonitors();
        if (monitors.Count == 0) return;

        // An index of 5 with two monitors goes to index 1, and a negative index goes to 0.
        monitorIndex = Math.Clamp(monitorIndex, 0, monitors.Count - 1);
        var target = monitors[monitorIndex].Work;
        var hwnd = new WindowInteropHelper(window).EnsureHandle();

        if (window.WindowState == WindowState.Maximized)
        {
            // Restore first to ensure we can move the window, then maximize on the target monitor
            ShowWindow(hwnd, ShowWindowRestore);
            window.WindowState = WindowState.Normal;
        }

        // Coordinates are raw virtual-screen pixels with no DPI conversion.
        MoveWindow(hwnd, target.Left, target.Top, target.Width, target.Height, true);

        if (maximize)
            ShowWindow(hwnd, ShowWindowMaximize);
    }

    public static int GetMonitorIndex(Window window)
    {
        // The nearest monitor is used if the window lies off every monitor.
        var monitor = MonitorFromWindow(new WindowInteropHelper(window).EnsureHandle(), MonitorDefaultToNearest);
        var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>() };
        if (!GetMonitorInfo(monitor, ref info)) return 0;

        var monitors = GetMonitors();
        // Monitors are matched by the top-left corner of their full area. No match, or a failed
        // info call, returns 0, which is the primary when one exists.
        for (int i = 0; i < monitors.Count; i++)
            if (monitors[i].Full.Left == info.MonitorArea.Left && monitors[i].Full.Top == info.MonitorArea.Top)
                return i;
        return 0;
    }

    private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor, ref MonitorRect rect, IntPtr dwData);

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfoEx
    {
        public int Size;
        public MonitorRect MonitorArea;   // Full monitor area (position/size in virtual screen coords)
        public MonitorRect WorkArea;      // Work area (excluding taskbar)
        public int Flags;
    }

    public readonly record struct MonitorInfo(MonitorRect Work, MonitorRect Full, bool IsPrimary);

    /// <summary>
    /// Right and Bottom are edge coordinates, so a monitor with Left -1920 and Right 0 is 1920
    /// pixels wide.
    /// </summary>
    public struct MonitorRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public int Width => Right - Left;
        public int Height => Bottom - Top;
    }
}
