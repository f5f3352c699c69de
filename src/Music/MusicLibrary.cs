/*
 * Keeps the scanned track list, its category folders and the saved playlists together behind one
 * lock. Rescan runs Scan on a pool thread, and calls made during a scan are folded into one more
 * pass. The move and rename methods change the disk first, then pass a path map to Rewrite, which
 * updates Files and, through Edit, the playlist tracks. Every playlist change goes through Edit,
 * which saves the JSON under the lock and then raises Changed outside it.
 */
using System.Text.Json;
using NAudio.Wave;

namespace ZenmeRa.Music;

internal enum MusicLoopMode { List, Single, Shuffle }

internal sealed class MusicFile
{
    public string Path { get; set; } = "";
    public string Title { get; set; } = "";
    public long SizeBytes { get; set; }
    public TimeSpan Duration { get; set; }
}

internal sealed class MusicPlaylist
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<MusicTrack> Tracks { get; set; } = [];
}

/// <summary>
/// The music folder (files/ holds the tracks, one sub-folder per category) and the playlists, which
/// are kept in data/music_library.json. Changed follows every edit, Scanned every finished scan.
/// </summary>
internal sealed class MusicLibrary
{
    public static MusicLibrary Instance { get; } = new();
    static readonly string[] Extensions = [".mp3", ".flac", ".wav", ".m4a", ".aac", ".ogg", ".wma"];
    /// <summary>
    /// The Windows-reserved characters are listed explicitly, so they are refused even where the
    /// platform's own invalid set is shorter.
    /// </summary>
    static readonly char[] BadNameChars = [.. "\\/:*?\"<>|", .. Path.GetInvalidFileNameChars()];
    readonly object _gate = new();
    // Durations by path, size and write time, so a rescan only opens new or changed files.
    readonly Dictionary<string, TimeSpan> _durations = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set by Rescan when a scan is already running. The scan loop reads and clears it under _gate
    /// before deciding whether to stop.
    /// </summary>
    bool _again;

    /// <summary>
    /// A missing file, unreadable JSON or a null result leaves Playlists empty instead of failing
    /// construction.
    /// </summary>
    MusicLibrary()
    {
        Directory.CreateDirectory(FilesDir);
        try
        {
            if (File.Exists(DataFile))
                Playlists = JsonSerializer.Deserialize<MusicLibraryData>(File.ReadAllText(DataFile))?.Playlists ?? [];
        }
        catch (Exception ex) { Log.Write("读取歌单失败: " + ex.Message); }
    }

    /// <summary>
    /// Files is only ever replaced by a new list, never changed in place, so a reader holding the
    /// old list still sees a whole snapshot.
    /// </summary>
    public IReadOnlyList<MusicFile> Files { get; private set; } = [];
    public List<string> Categories { get; private set; } = [];
    public List<MusicPlaylist> Playlists { get; private set; } = [];
    public bool IsScanning { get; private set; }
    public string Root => Path.Combine(AppPaths.BaseDir, "music");
    public string FilesDir => Path.Combine(Root, "files");
    static string DataFile => Path.Combine(AppPaths.DataDir, "music_library.json");
    public event Action? Changed;
    public event Action? Scanned;

    /// <summary>Scans on a pool thread; a call during a scan makes that scan run once more.</summary>
    public void Rescan()
    {
        lock (_gate)
        {
            if (IsScanning) { _again = true; return; }
            IsScanning = true;
        }
        // Raised before the work starts, so listeners can already see IsScanning as true.
        Changed?.Invoke();
        Task.Run(() =>
        {
            while (true)
            {
                try { Scan(); }
                catch (Exception ex) { Log.Write("扫描音乐失败: " + ex.Message); }
                lock (_gate)
                {
                    // For example, if Rescan is called twice during one pass, _again is set once,
                    // exactly one more pass runs, and Scanned fires once after it.
                    if (!_again) { IsScanning = false; break; }
                    _again = false;
                }
            }
            Scanned?.Invoke();
        });
    }

    void Scan()
    {
        Directory.CreateDirectory(FilesDir);
        var files = new List<MusicFile>();
        foreach (var path in Directory.EnumerateFiles(FilesDir, "*", SearchOption.AllDirectories)
                     .Where(p => Extensions.Contains(Path.GetExtension(p).ToLowerInvariant()))
                     .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            var info = new FileInfo(path);
            // Re-saving a file changes its length or write ticks, and therefore its key, so it is
            // opened again. Entries under old keys stay in the dictionary.
            string key = path + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
            TimeSpan duration;
            bool known;
            // Only the dictionary access is locked; opening the file happens outside the lock.
            lock (_gate) known = _durations.TryGetValue(key, out duration);
            if (!known)
            {
                try
                {
                    using var reader = new MediaFoundationReader(path);
                    duration = reader.TotalTime;
                }
                catch (Exception ex) { Log.Write($"读取音乐时长失败 {path}: {ex.Message}"); }
                // When opening fails, duration keeps the zero from TryGetValue and is cached, so
                // the same unchanged file is not retried on the next scan.
                lock (_gate) _durations[key] = duration;
            }
            files.Add(new MusicFile { Path = path, Title = Path.GetFileNameWithoutExtension(path), SizeBytes = info.Length, Duration = duration });
        }
        // Only top-level folders become categories, while files in deeper folders still appear in
        // Files.
        var categories = Directory.GetDirectories(FilesDir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        // Both lists are swapped under the lock so readers never see one new and one old.
        lock (_gate) (Files, Categories) = (files, categories!);
    }

    /// <summary>Moves a file into a category folder ("" is files/ itself), its .lrc with it; the
    /// playlists follow. Returns the new path, or null when the name is bad or the target taken.</summary>
    public string? MoveToCategory(string path, string category)
    {
        try
        {
            // && binds tighter than ||: this fails on a non-empty invalid category, or on a
            // missing source file.
            if (category != "" && !ValidName(category) || !File.Exists(path)) return null;
            string dir = Path.Combine(FilesDir, category);
            string target = Path.Combine(dir, Path.GetFileName(path));
            // A file already in that folder is returned unchanged, and nothing is moved or saved.
            if (string.Equals(target, path, StringComparison.OrdinalIgnoreCase)) return path;
            if (File.Exists(target)) return null;
            Directory.CreateDirectory(dir);
            File.Move(path, target);
            string lrc = Path.ChangeExtension(path, ".lrc");
            // The .lrc file is left where it is if the target folder already has one with that
            // name.
            if (File.Exists(lrc) && !File.Exists(Path.ChangeExtension(target, ".lrc"))) File.Move(lrc, Path.ChangeExtension(target, ".lrc"));
            // The map returns null for every other path, so only this one file's entries change.
            Rewrite(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase) ? target : null);
            return target;
        }
        catch (Exception ex)
        {
            Log.Write("移动音乐到分类失败: " + ex.Message);
            return null;
        }
    }

    public bool CreateCategory(string name)
    {
        try
        {
            if (!ValidName(name) || Categories.Contains(name, StringComparer.OrdinalIgnoreCase) || Directory.Exists(Path.Combine(FilesDir, name))) return false;
            Directory.CreateDirectory(Path.Combine(FilesDir, name));
            lock (_gate) Categories = [.. Categories.Append(name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase)];
            Changed?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("新建分类失败: " + ex.Message);
            return false;
        }
    }

    public bool RenameCategory(string oldName, string newName)
    {
        try
        {
            string from = Path.Combine(FilesDir, oldName), to = Path.Combine(FilesDir, newName);
            // The old name is validated too, so a path such as ".." cannot reach outside FilesDir.
            if (!ValidName(oldName) || !ValidName(newName) || !Directory.Exists(from) || Directory.Exists(to)) return false;
            Directory.Move(from, to);
            lock (_gate) Categories = [.. Categories.Select(n => string.Equals(n, oldName, StringComparison.OrdinalIgnoreCase) ? newName : n).OrderBy(n => n, StringComparer.OrdinalIgnoreCase)];
            // Rebase matches by prefix, so tracks in nested folders under the category move as
            // well.
            Rewrite(p => Rebase(p, from, to));
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("分类改名失败: " + ex.Message);
            return false;
        }
    }

    public MusicPlaylist CreatePlaylist(string name)
    {
        var playlist = new MusicPlaylist { Id = Guid.NewGuid().ToString("N"), Name = name };
        Edit(() => Playlists.Add(playlist));
        return playlist;
    }

    public void RemovePlaylist(MusicPlaylist playlist) => Edit(() => Playlists.Remove(playlist));

    public void AddTrack(MusicPlaylist playlist, string path) => Edit(() =>
    {
        // The same path in different letter case counts as a duplicate and is not added; the
        // playlist is still saved.
        if (!playlist.Tracks.Any(t => string.Equals(t.Path, path, StringComparison.OrdinalIgnoreCase)))
            playlist.Tracks.Add(new MusicTrack { Path = path, Title = Path.GetFileNameWithoutExtension(path) });
    });

    public void RemoveTrack(MusicPlaylist playlist, MusicTrack track) => Edit(() => playlist.Tracks.Remove(track));

    public void MoveTrack(MusicPlaylist playlist, int from, int to) => Edit(() =>
    {
        // An out-of-range from is ignored, while a to past the end is clamped below. For example,
        // [a,b,c] with from 0 and to 5 becomes [b,c,a].
        if (from < 0 || from >= playlist.Tracks.Count || to < 0) return;
        var track = playlist.Tracks[from];
        playlist.Tracks.RemoveAt(from);
        playlist.Tracks.Insert(Math.Min(to, playlist.Tracks.Count), track);
    });

    /// <summary>The path moved from oldDir to newDir, or null when it is not under oldDir.</summary>
    public static string? Rebase(string path, string oldDir, string newDir)
    {
        // The trailing separator stops "music\rock" from matching "music\rocks\x". The folder's
        // own path does not match either, and returns null.
        string prefix = oldDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? Path.Combine(newDir, path.Substring(prefix.Length)) : null;
    }

    /// <summary>
    /// Rejects leading or trailing spaces, "", "." and "..". MoveToCategory handles "" (files/
    /// itself) before calling this.
    /// </summary>
    static bool ValidName(string name) =>
        name.Trim() == name && name is not ("" or "." or "..") && name.IndexOfAny(BadNameChars) < 0;

    /// <summary>Moves the scanned files and the playlists' tracks that map gives a new path for.</summary>
    void Rewrite(Func<string, string?> map)
    {
        // Moved entries become new MusicFile objects, and the rest are kept as they were.
        lock (_gate)
            Files = [.. Files.Select(f => map(f.Path) is { } p ? new MusicFile { Path = p, Title = f.Title, SizeBytes = f.SizeBytes, Duration = f.Duration } : f)];
        Edit(() =>
        {
            foreach (var track in Playlists.SelectMany(p => p.Tracks))
                if (map(track.Path) is { } p) track.Path = p;
        });
    }

    /// <summary>
    /// If the save fails, the change stays in memory and Changed is still raised.
    /// </summary>
    void Edit(Action change)
    {
        lock (_gate)
        {
            change();
            try { File.WriteAllText(DataFile, JsonSerializer.Serialize(new MusicLibraryData { Playlists = Playlists }, new JsonSerializerOptions { WriteIndented = true })); }
            catch (Exception ex) { Log.Write("保存歌单失败: " + ex.Message); }
        }
        Changed?.Invoke();
    }
}
