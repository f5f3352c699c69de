using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ZenmeRa.Storage;

/// <summary>The Windows shell's thumbnail of a file (the one Explorer shows), saved as JPEG.</summary>
internal static class ShellThumbnail
{
    public static bool Save(string sourcePath, string targetJpg, int width, int height, bool allowIcon)
    {
        var bitmap = IntPtr.Zero;
        try
        {
            var iid = typeof(IShellItemImageFactory).GUID;
            var factory = SHCreateItemFromParsingName(sourcePath, IntPtr.Zero, ref iid);
            // 8 (SIIGBF_THUMBNAILONLY) fails instead of handing back the file type's generic icon.
            factory.GetImage(new ThumbSize { Width = width, Height = height }, allowIcon ? 0 : 8, out bitmap);
            using var image = Image.FromHbitmap(bitmap);
            Directory.CreateDirectory(Path.GetDirectoryName(targetJpg)!);
            image.Save(targetJpg, ImageFormat.Jpeg);
            return true;
        }
        // No shell (not Windows), no thumbnail handler for the type, or an unreadable file: no thumbnail.
        catch (Exception) { return false; }
        finally { if (bitmap != IntPtr.Zero) DeleteObject(bitmap); }
    }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItemImageFactory
    {
        void GetImage(ThumbSize size, int flags, out IntPtr bitmap);
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ThumbSize { public int Width, Height; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = false)]
    [return: MarshalAs(UnmanagedType.Interface)]
    static extern IShellItemImageFactory SHCreateItemFromParsingName(string path, IntPtr bindContext, ref Guid iid);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    static extern bool DeleteObject(IntPtr handle);
}
