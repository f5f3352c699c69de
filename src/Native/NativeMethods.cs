/*
 * Declares the Win32 functions WallpaperHost uses to find Explorer's WorkerW and reparent its
 * window, plus a DWM window-attribute setter.
 */
using System.Runtime.InteropServices;

namespace ZenmeRa.Native;

/// <summary>Win32 imports of the classes that have none of their own.</summary>
internal static class NativeMethods
{
    /// <summary>
    /// value is passed by reference, and size gives its length in bytes.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    // The desktop's WorkerW window, behind the icons, for WallpaperHost.
    public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern IntPtr FindWindowW(string? className, string? windowName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern IntPtr FindWindowExW(IntPtr parent, IntPtr childAfter, string? className, string? windowName);

    /// <summary>
    /// timeoutMs caps the wait, so an unresponsive target cannot block the caller indefinitely;
    /// WallpaperHost passes 1000.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern IntPtr SendMessageTimeoutW(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeoutMs, out IntPtr result);

    /// <summary>
    /// Enumeration stops as soon as the callback returns false.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern IntPtr SetParent(IntPtr child, IntPtr newParent);
}
