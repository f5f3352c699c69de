/*
 * Keeps a music choice for each wallpaper in a JSON file under the data directory, keyed by
 * wallpaper path without regard to case. Load replaces the map from disk, and Set updates it and
 * rewrites the whole file under Gate. ApplyTo reads the stored choice and hands it to MusicPlayer.
 * MusicTrack and MusicLibraryData are plain serializable data shapes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenmeRa.Music;

internal sealed class MusicAssignment
{
    public string Kind { get; set; } = "";
    public string Value { get; set; } = "";
}

internal static class MusicAssignments
{
    static readonly object Gate = new();
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    static Dictionary<string, MusicAssignment> _map = new(StringComparer.OrdinalIgnoreCase);

    static string FilePath => Path.Combine(AppPaths.DataDir, "music_assignments.json");

    public static void Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            var map = JsonSerializer.Deserialize<Dictionary<string, MusicAssignment>>(File.ReadAllText(FilePath), Options);
            // The deserialized dictionary is copied so that lookups ignore case; a missing file or
            // a null result keeps the current map.
            if (map != null) { lock (Gate) _map = new(map, StringComparer.OrdinalIgnoreCase); }
        }
        catch (Exception ex) { Log.Write("读取壁纸音乐配置失败: " + ex.Message); }
    }

    public static MusicAssignment? Get(string wallpaperPath)
    {
        if (string.IsNullOrWhiteSpace(wallpaperPath)) return null;
        lock (Gate)
            return _map.TryGetValue(wallpaperPath, out var assignment) ? assignment : null;
    }

    public static void Set(string wallpaperPath, string kind, string value)
    {
        if (string.IsNullOrWhiteSpace(wallpaperPath)) return;
        lock (Gate)
        {
            _map[wallpaperPath] = new MusicAssignment { Kind = kind, Value = value };
            // Writing inside the lock keeps two Set calls from interleaving file writes; a failed
            // write still leaves the in-memory change.
            try { File.WriteAllText(FilePath, JsonSerializer.Serialize(_map, Options)); }
            catch (Exception ex) { Log.Write("保存壁纸音乐配置失败: " + ex.Message); }
        }
    }

    public static void ApplyTo(string wallpaperPath)
    {
        var assignment = Get(wallpaperPath);
        if (assignment == null) return;

        // For "playlist", Value is a playlist Id whose tracks play from index 0 in list-loop mode,
        // and an unknown or empty playlist is ignored. For "track", Value is a file path that must
        // exist.
        if (assignment.Kind == "playlist")
        {
            var playlist = MusicLibrary.Instance.Playlists.FirstOrDefault(p => p.Id == assignment.Value);
            if (playlist is { Tracks.Count: > 0 })
                MusicPlayer.Instance.PlayQueue(playlist.Tracks.Select(t => t.Path).ToList(), 0, MusicLoopMode.List, playlist.Name);
        }
        else if (assignment.Kind == "track" && File.Exists(assignment.Value))
        {
            MusicPlayer.Instance.PlaySingle(assignment.Value);
        }
    }
}

internal sealed class MusicTrack
{
    public string Path { get; set; } = "";
    public string Title { get; set; } = "";
}

internal sealed class MusicLibraryData
{
    public List<MusicPlaylist> Playlists { get; set; } = [];
}
