namespace ZenmeRa.Music;

internal sealed class MusicPlayer
{
    public static MusicPlayer Instance { get; } = new();
    public string? CurrentPath { get; private set; }
    public string? CurrentTitle { get; private set; }
    public bool IsPlaying { get; private set; }
    public double Position => 0;
    public double Duration => 0;
    public MusicLoopMode Mode { get; private set; }
    public double Volume { get; private set; } = 1;
    public bool Muted { get; private set; }
    public string? QueueName { get; private set; }
    public event Action? StateChanged;
    public void PlayQueue(List<string> paths, int start, MusicLoopMode mode, string name) => StateChanged?.Invoke();
    public void PlaySingle(string path) { }
    public void Toggle() { }
    public void Next() { }
    public void Previous() { }
    public void SetMode(MusicLoopMode mode) { }
    public void Seek(double seconds) { }
    public void SetVolume(double volume) { }
    public void SetMuted(bool muted) { }
    public void ReplacePath(string oldPath, string newPath) { }
    public void ReplacePrefix(string oldDir, string newDir) { }
}
