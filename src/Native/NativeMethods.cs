using System.Runtime.InteropServices;

namespace ZenmeRa.Native;

/// <summary>Win32 imports of the classes that have none of their own.</summary>
internal static class NativeMethods
{
    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
}
