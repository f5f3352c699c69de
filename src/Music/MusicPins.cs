/*
 * Holds the pinned paths in a list that is loaded on first use and rewritten to JSON after each
 * change. Every read and write is under Gate. Path comparisons ignore letter case.
 */
using System.Text.Json;

namespace ZenmeRa.Music;

/// <summary>The pinned tracks' paths, kept in data/music_pins.json.</summary>
internal static class MusicPins
{
    static readonly object Gate = new();
    static List<string>? _paths;

    static string FilePath => Path.Combine(AppPaths.DataDir, "music_pins.json");

    static List<string> Paths
    {
        get
        {
            if (_paths != null) return _paths;
            try { _paths = File.Exists(FilePath) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath)) : null; }
            catch (Exception ex) { Log.Write("读取置顶失败: " + ex.Message); }
            // A missing file, unreadable JSON or a null result all become an empty list, which is
            // kept.
            return _paths ??= [];
        }
    }

    public static bool Contains(string path)
    {
        lock (Gate) return Paths.Contains(path, StringComparer.OrdinalIgnoreCase);
    }

    public static bool Toggle(string path)
    {
        lock (Gate)
        {
            // A return of zero removed means the path was not pinned, so it is added. The result
            // is true when the path is now pinned.
            bool pinned = Paths.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) == 0;
            if (pinned) Paths.Add(path);
            Save();
            return pinned;
        }
    }

    public static void ReplacePath(string oldPath, string newPath) =>
        Rewrite(p => string.Equals(p, oldPath, StringComparison.OrdinalIgnoreCase) ? newPath : p);

    /// <summary>
    /// Paths outside oldDir give null from Rebase, so they are kept as they are.
    /// </summary>
    public static void ReplacePrefix(string oldDir, string newDir) => Rewrite(p => MusicLibrary.Rebase(p, oldDir, newDir) ?? p);

    static void Rewrite(Func<string, string> map)
    {
        lock (Gate)
        {
            _paths = Paths.ConvertAll(p => map(p));
            Save();
        }
    }

    static void Save()
    {
        // Only called after Paths has been read, so _paths is already loaded.
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(_paths)); }
        catch (Exception ex) { Log.Write("保存置顶失败: " + ex.Message); }
    }
}
