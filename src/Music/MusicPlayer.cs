using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ZenmeRa.Music;

/// <summary>
/// One queue of paths played in turn: Media Foundation decodes, WaveOutEvent plays, volume and mute
/// are a VolumeSampleProvider in between. StateChanged can come from any thread; the form marshals.
/// </summary>
internal sealed class MusicPlayer
{
    public static MusicPlayer Instance { get; } = new();
    readonly object _gate = new();
    readonly Random _random = new();
    List<string> _queue = [];
    int _index;
    MediaFoundationReader? _reader;
    VolumeSampleProvider? _volume;
    WaveOutEvent? _output;

    public string? CurrentPath { get; private set; }
    public string? CurrentTitle { get; private set; }
    public bool IsPlaying => _output?.PlaybackState == PlaybackState.Playing;
    public double Position => _reader?.CurrentTime.TotalSeconds ?? 0;
    public double Duration => _reader?.TotalTime.TotalSeconds ?? 0;
    public MusicLoopMode Mode { get; private set; }
    public double Volume { get; private set; } = 1;
    public bool Muted { get; private set; }
    public string? QueueName { get; private set; }
    public event Action? StateChanged;

    public void PlayQueue(List<string> paths, int start, MusicLoopMode mode, string name)
    {
        if (paths.Count == 0) return;
        lock (_gate)
        {
            _queue = [.. paths];
            Mode = mode;
            QueueName = name;
            Open(Math.Max(0, Math.Min(start, paths.Count - 1)));
        }
        StateChanged?.Invoke();
    }

    // A wallpaper's own track: a queue of one, which every mode repeats.
    public void PlaySingle(string path) => PlayQueue([path], 0, Mode, System.IO.Path.GetFileNameWithoutExtension(path));

    public void Toggle()
    {
        lock (_gate)
        {
            if (_output == null) { if (_queue.Count > 0) Open(_index); }
            else if (IsPlaying) _output.Pause();
            else _output.Play();
        }
        StateChanged?.Invoke();
    }

    public void Next() => Step(Mode == MusicLoopMode.Shuffle ? Shuffled() : _index + 1);

    public void Previous() => Step(Mode == MusicLoopMode.Shuffle ? Shuffled() : _index - 1);

    public void SetMode(MusicLoopMode mode)
    {
        Mode = mode;
        StateChanged?.Invoke();
    }

    public void Seek(double seconds)
    {
        lock (_gate)
            if (_reader != null) _reader.CurrentTime = TimeSpan.FromSeconds(Math.Max(0, Math.Min(seconds, Duration)));
        StateChanged?.Invoke();
    }

    public void SetVolume(double volume)
    {
        Volume = Math.Max(0, Math.Min(1, volume));
        Apply();
    }

    public void SetMuted(bool muted)
    {
        Muted = muted;
        Apply();
    }

    public void ReplacePath(string oldPath, string newPath) =>
        Rewrite(p => string.Equals(p, oldPath, StringComparison.OrdinalIgnoreCase) ? newPath : p);

    public void ReplacePrefix(string oldDir, string newDir) => Rewrite(p => MusicLibrary.Rebase(p, oldDir, newDir) ?? p);

    void Rewrite(Func<string, string> map)
    {
        lock (_gate)
        {
            _queue = _queue.ConvertAll(p => map(p));
            if (CurrentPath != null) CurrentPath = map(CurrentPath);
        }
        StateChanged?.Invoke();
    }

    void Apply()
    {
        lock (_gate)
            if (_volume != null) _volume.Volume = Muted ? 0 : (float)Volume;
        StateChanged?.Invoke();
    }

    int Shuffled()
    {
        if (_queue.Count < 2) return _index;
        int next = _random.Next(_queue.Count - 1);
        return next >= _index ? next + 1 : next;
    }

    void Step(int index)
    {
        lock (_gate)
        {
            if (_queue.Count == 0) return;
            Open((index % _queue.Count + _queue.Count) % _queue.Count);
        }
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Plays the queue from index on. A track that cannot be opened is logged and the next one is
    /// tried, once round the queue; when none opens the player is left empty.
    /// </summary>
    void Open(int index)
    {
        Close();
        for (int tried = 0; tried < _queue.Count; tried++, index = (index + 1) % _queue.Count)
        {
            string path = _queue[index];
            try
            {
                var reader = new MediaFoundationReader(path);
                var volume = new VolumeSampleProvider(reader.ToSampleProvider()) { Volume = Muted ? 0 : (float)Volume };
                var output = new WaveOutEvent();
                output.Init(volume);
                output.PlaybackStopped += OnStopped;
                (_reader, _volume, _output, _index) = (reader, volume, output, index);
                CurrentPath = path;
                CurrentTitle = System.IO.Path.GetFileNameWithoutExtension(path);
                output.Play();
                return;
            }
            catch (Exception ex) { Log.Write($"播放失败，跳过 {path}: {ex.Message}"); }
        }
        CurrentPath = CurrentTitle = null;
    }

    void Close()
    {
        if (_output != null)
        {
            _output.PlaybackStopped -= OnStopped;
            _output.Dispose();
        }
        _reader?.Dispose();
        (_reader, _volume, _output) = (null, null, null);
    }

    // The end of a track goes on by the mode. A track that fails while playing stops the player
    // rather than skipping on, so a queue of broken files cannot spin.
    void OnStopped(object? sender, StoppedEventArgs e)
    {
        lock (_gate)
        {
            if (sender != _output) return;
            if (e.Exception != null)
            {
                Log.Write($"播放中断 {CurrentPath}: {e.Exception.Message}");
                Close();
            }
            else Open(Mode switch
            {
                MusicLoopMode.Single => _index,
                MusicLoopMode.Shuffle => Shuffled(),
                _ => (_index + 1) % _queue.Count,
            });
        }
        StateChanged?.Invoke();
    }
}
