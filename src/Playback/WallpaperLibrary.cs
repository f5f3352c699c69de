namespace ZenmeRa.Playback;

internal enum WallpaperKind { Video, Image }

internal sealed class WallpaperItem
{
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public WallpaperKind Kind { get; set; }
    public long SizeBytes { get; set; }
    public bool Favorite { get; set; }
    public string? ThumbnailPath { get; set; }
}

internal sealed class WallpaperLibrary
{
    public static WallpaperLibrary Instance { get; } = new();
    public IReadOnlyList<WallpaperItem> Items { get; private set; } = [];
    public string Root => Path.Combine(AppPaths.BaseDir, "wallpapers");
    public event Action? Changed;
    public event Action<string>? Status;
    public void Rescan() { Changed?.Invoke(); Status?.Invoke(""); }
    public void ToggleFavorite(WallpaperItem item) { }
}
