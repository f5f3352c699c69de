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

internal sealed class MusicLibrary
{
    public static MusicLibrary Instance { get; } = new();
    public IReadOnlyList<MusicFile> Files { get; private set; } = [];
    public List<string> Categories { get; private set; } = [];
    public List<MusicPlaylist> Playlists { get; private set; } = [];
    public bool IsScanning { get; private set; }
    public string Root => Path.Combine(AppPaths.BaseDir, "music");
    public string FilesDir => Path.Combine(Root, "files");
    public event Action? Changed;
    public event Action? Scanned;
    public void Rescan() { Changed?.Invoke(); Scanned?.Invoke(); }
    public string? MoveToCategory(string path, string category) => null;
    public bool CreateCategory(string name) => false;
    public bool RenameCategory(string oldName, string newName) => false;
    public MusicPlaylist CreatePlaylist(string name) => new() { Name = name };
    public void RemovePlaylist(MusicPlaylist playlist) { }
    public void AddTrack(MusicPlaylist playlist, string path) { }
    public void RemoveTrack(MusicPlaylist playlist, MusicTrack track) { }
    public void MoveTrack(MusicPlaylist playlist, int from, int to) { }
}
