namespace ZenmeRa.Playback;

internal sealed class WallpaperHost : IDisposable
{
    public static WallpaperHost Instance { get; } = new();
    public string? CurrentPath { get; private set; }
    public WallpaperKind? CurrentKind { get; private set; }
    public double Volume { get; private set; }
    public bool Muted { get; private set; }
    public event Action? StateChanged;
    public void Play(string path) { StateChanged?.Invoke(); throw new NotImplementedException(); }
    public void Dispose() { }
}
