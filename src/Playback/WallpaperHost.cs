using ZenmeRa.Music;
using ZenmeRa.Native;

namespace ZenmeRa.Playback;

/// <summary>
/// One borderless window over the primary screen, behind the desktop icons where Explorer's WorkerW
/// is, else the bottom-most window. Videos play into it through VideoWallpaper; images are its background.
/// </summary>
internal sealed class WallpaperHost : IDisposable
{
    public static WallpaperHost Instance { get; } = new();

    Form? _window;
    VideoWallpaper? _video;

    public string? CurrentPath { get; private set; }
    public WallpaperKind? CurrentKind { get; private set; }
    // VideoWallpaper's own starting values; nothing changes them yet.
    public double Volume { get; private set; } = 0.5;
    public bool Muted { get; private set; } = true;
    public event Action? StateChanged;

    /// <summary>Throws when the wallpaper cannot be set; the one before then stays.</summary>
    public void Play(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("文件不存在：" + path);
        var kind = WallpaperLibrary.KindOf(path) ?? throw new NotSupportedException("不支持的文件类型：" + Path.GetExtension(path));
        Bitmap? image = null;
        if (kind == WallpaperKind.Image)
        {
            // Copied out of the stream, so the file is not held open while it is shown.
            using var stream = File.OpenRead(path);
            using var loaded = Image.FromStream(stream);
            image = new Bitmap(loaded);
        }
        var window = EnsureWindow();
        if (image == null)
        {
            if (_video == null)
            {
                _video = new VideoWallpaper();
                _video.PlaybackError += WallpaperLibrary.Instance.Report;
            }
            if (!_video.IsAttached) _video.Attach(window.Handle);
            _video.Play(path);
        }
        else _video?.Dispose();
        SetImage(image);
        CurrentPath = path;
        CurrentKind = kind;
        Log.Write("设置壁纸: " + path);
        MusicAssignments.ApplyTo(path);
        StateChanged?.Invoke();
    }

    void SetImage(Image? image)
    {
        var old = _window!.BackgroundImage;
        _window.BackgroundImage = image;
        old?.Dispose();
    }

    Form EnsureWindow()
    {
        if (_window != null) return _window;
        _window = new Form
        {
            Text = "ZenmeRa Wallpaper",
            FormBorderStyle = FormBorderStyle.None,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.Manual,
            Bounds = Screen.PrimaryScreen.Bounds,
            BackColor = Color.Black,
            BackgroundImageLayout = ImageLayout.Zoom,
        };
        _window.Shown += (_, _) =>
        {
            if (PutBehindIcons(_window.Handle)) return;
            _window.SendToBack();
            // Mono's SendToBack leaves a top-level window where it is, so there the program's other
            // windows (the main form, the widgets) are raised over it instead.
            if (Type.GetType("Mono.Runtime") != null)
                foreach (Form form in Application.OpenForms)
                    if (form != _window) form.BringToFront();
        };
        _window.Show();
        return _window;
    }

    /// <summary>Makes the window a child of the WorkerW that Explorer puts between the wallpaper and the icons.</summary>
    static bool PutBehindIcons(IntPtr hwnd)
    {
        try
        {
            var progman = NativeMethods.FindWindowW("Progman", null);
            if (progman == IntPtr.Zero) return false;
            // 0x052C asks Progman to split off that WorkerW; it is the top-level window after the one
            // holding SHELLDLL_DefView (the icons).
            NativeMethods.SendMessageTimeoutW(progman, 0x052C, IntPtr.Zero, IntPtr.Zero, 0, 1000, out _);
            var workerW = IntPtr.Zero;
            NativeMethods.EnumWindows((top, _) =>
            {
                if (NativeMethods.FindWindowExW(top, IntPtr.Zero, "SHELLDLL_DefView", null) != IntPtr.Zero)
                    workerW = NativeMethods.FindWindowExW(IntPtr.Zero, top, "WorkerW", null);
                return true;
            }, IntPtr.Zero);
            if (workerW == IntPtr.Zero) return false;
            NativeMethods.SetParent(hwnd, workerW);
            return true;
        }
        // No user32 (Mono without the Win32 stand-in): there is no desktop to go behind.
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }

    public void Dispose()
    {
        _video?.Dispose();
        _video = null;
        _window?.Close();
        _window?.Dispose();
        _window = null;
    }
}
