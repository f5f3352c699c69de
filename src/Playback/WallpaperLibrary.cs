/*
 * Lists the video and image files anywhere under Root, each with its kind, size, favourite flag
 * and a cached shell thumbnail. Rescan builds a new list on a pool thread, swaps it into Items,
 * reports through Status and raises Changed. Favourites are a case-insensitive set of full paths,
 * saved whole on every toggle.
 */
using System.Text.Json;
using ZenmeRa.Storage;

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

/// <summary>The wallpaper files under Root, with favourites kept in DataDir.</summary>
internal sealed class WallpaperLibrary
{
    static readonly string[] Videos = [".mp4", ".webm", ".mkv", ".mov", ".avi", ".wmv"];
    static readonly string[] Images = [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp"];
    static string FavoritesFile => Path.Combine(AppPaths.DataDir, "wallpaper_favorites.json");

    public static WallpaperLibrary Instance { get; } = new();

    readonly object _gate = new();
    readonly HashSet<string> _favorites = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<WallpaperItem> Items { get; private set; } = [];
    /// <summary>
    /// Created when the library is constructed, so Rescan can enumerate it straight away.
    /// </summary>
    public string Root { get; } = Directory.CreateDirectory(Path.Combine(AppPaths.BaseDir, "wallpapers")).FullName;
    public event Action? Changed;
    public event Action<string>? Status;

    WallpaperLibrary()
    {
        try
        {
            if (File.Exists(FavoritesFile))
                _favorites.UnionWith(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FavoritesFile)) ?? []);
        }
        catch (Exception ex) { Log.Write("读取壁纸收藏失败: " + ex.Message); }
    }

    public static WallpaperKind? KindOf(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Any other extension gives null, and Rescan skips such files.
        return Videos.Contains(ext) ? WallpaperKind.Video : Images.Contains(ext) ? WallpaperKind.Image : null;
    }

    // Thumbnails ask the shell for every file, which is slow, so the scan stays off the UI thread.
    public void Rescan() => Task.Run(() =>
    {
        try
        {
            var items = new List<WallpaperItem>();
            foreach (var file in Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                if (KindOf(file) is not { } kind) continue;
                var info = new FileInfo(file);
                bool favorite;
                // The match is on the full path, so a file that is moved or renamed loses its
                // favourite flag.
                lock (_gate) favorite = _favorites.Contains(file);
                items.Add(new WallpaperItem { Path = file, Name = Path.GetFileNameWithoutExtension(file), Kind = kind, SizeBytes = info.Length, Favorite = favorite, ThumbnailPath = Thumbnail(info) });
            }
            // The new list replaces Items only after the whole scan succeeds; a failure keeps the
            // previous list.
            Items = items;
            Status?.Invoke($"壁纸扫描完成，共 {items.Count} 个");
        }
        catch (Exception ex)
        {
            Log.Write("扫描壁纸失败: " + ex.Message);
            Status?.Invoke("扫描壁纸失败：" + ex.Message);
        }
        // Raised after both success and failure, so listeners always refresh.
        Changed?.Invoke();
    });

    static string? Thumbnail(FileInfo file)
    {
        // Lowercasing the path first means letter-case variants of the same path share one
        // thumbnail.
        var hash = System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(file.FullName.ToLowerInvariant()));
        // The first 12 hex characters of the SHA-1 hash, 48 bits, name the JPEG inside
        // data/thumbs.
        var jpg = Path.Combine(AppPaths.DataDir, "thumbs", Convert.ToHexString(hash)[..12] + ".jpg");
        // A thumbnail newer than its file is kept, so a rescan does not ask the shell again.
        return File.Exists(jpg) && File.GetLastWriteTimeUtc(jpg) >= file.LastWriteTimeUtc || ShellThumbnail.Save(file.FullName, jpg, 480, 270, false) ? jpg : null;
    }

    public void ToggleFavorite(WallpaperItem item)
    {
        lock (_gate)
        {
            item.Favorite = !item.Favorite;
            if (item.Favorite) _favorites.Add(item.Path); else _favorites.Remove(item.Path);
            // Written under the lock, so two toggles cannot interleave their saves.
            try { File.WriteAllText(FavoritesFile, JsonSerializer.Serialize(_favorites.ToList())); }
            catch (Exception ex) { Log.Write("保存壁纸收藏失败: " + ex.Message); }
        }
    }

    /// <summary>Hands a wallpaper message to the page through Status (WebLibraryForm posts it as "status").</summary>
    public void Report(string text) => Status?.Invoke(text);
}
