/*
 * Plays a looping video into a window handle using the Media Foundation media engine. Attach
 * stores the window and creates an engine, and Play requires that before it rebuilds the engine,
 * loads the path and starts playback. Volume and mute are kept in fields so that every rebuilt
 * engine gets them. On an engine error it raises PlaybackError and schedules one delayed rebuild
 * and replay, posted to the synchronization context captured at construction when there is one.
 */
using Vortice.MediaFoundation;

namespace ZenmeRa.Playback;

internal sealed class VideoWallpaper : IDisposable
{
    IMFMediaEngineClassFactory? _factory;
    IMFMediaEngine? _engine;
    IntPtr _hwnd;
    string? _source;
    /// <summary>
    /// This flag is static, so after the first MFStartup, later instances skip the call.
    /// </summary>
    static bool _mfStarted;
    double _volume = 0.5;
    bool _muted = true;
    bool _disposing;
    bool _retrying;
    bool _retried;
    readonly SynchronizationContext? _sync = SynchronizationContext.Current;
    public event Action<string>? PlaybackError;

    public bool IsAttached => _engine != null;

    public void Attach(IntPtr hwnd)
    {
        _hwnd = hwnd;
        // Cleared so that error events and retries are handled again after an earlier Dispose.
        _disposing = false;
        EnsureMediaFoundation();
        if (_engine == null)
            CreateEngine();
    }

    void EnsureMediaFoundation()
    {
        if (_mfStarted)
            return;
        MediaFactory.MFStartup();
        _mfStarted = true;
    }

    void CreateEngine()
    {
        // The old engine is shut down first, as in Dispose, so its decoders and callback stop.
        try { _engine?.Shutdown(); } catch { }
        _engine?.Dispose();
        _engine = null;
        _factory ??= new IMFMediaEngineClassFactory();
        using var attrs = MediaFactory.MFCreateAttributes(4);
        // The handle is stored as a 64-bit attribute so the engine renders into that window.
        attrs.Set(MediaEngineAttributeKeys.PlaybackHwnd.Guid, (ulong)_hwnd.ToInt64());
        _engine = _factory.CreateInstance(MediaEngineCreateFlags.None, attrs, OnMediaEngineEvent);
        _engine.Loop = true;
        // AutoPlay is off because Play and Retry start playback explicitly after Load.
        _engine.AutoPlay = false;
        _engine.Volume = _volume;
        _engine.Muted = _muted;
    }

    public void Play(string path)
    {
        if (_engine == null || _hwnd == IntPtr.Zero)
            throw new InvalidOperationException("壁纸层还没有挂载。");

        // Each Play builds a fresh engine before setting the new source.
        CreateEngine();
        // Clearing both flags gives the new source its own single retry.
        _retrying = _retried = false;
        _source = path;
        _engine.SetSource(path).CheckError();
        _engine.Load();
        _engine.Play().CheckError();
        Log.Write("开始播放: " + path);
    }

    public void Pause() => _engine?.Pause().CheckError();

    public double CurrentTime => _engine?.CurrentTime ?? 0;

    public void SetVolume(double volume)
    {
        _volume = Math.Clamp(volume, 0, 1);
        if (_engine != null) _engine.Volume = _volume;
    }

    public void SetMuted(bool muted)
    {
        _muted = muted;
        if (_engine != null) _engine.Muted = _muted;
    }

    void OnMediaEngineEvent(MediaEngineEvent mediaEvent, nuint param1, int param2)
    {
        // TimeUpdate is left out of the log because it repeats throughout playback.
        if (mediaEvent != MediaEngineEvent.TimeUpdate)
            Log.Write($"[MF] {mediaEvent}");

        if (mediaEvent == MediaEngineEvent.Error && !_disposing)
        {
            PlaybackError?.Invoke("播放失败，请换一个 H.264 编码的 MP4 试试。");
            ScheduleRetry();
        }
    }

    void ScheduleRetry()
    {
        // At most one retry is pending at a time and one is made per Play, so a file that fails
        // again is not rebuilt forever; nothing is scheduled after Dispose or when no source was
        // ever played.
        if (_retrying || _retried || _disposing || _source == null)
            return;
        _retrying = _retried = true;
        var source = _source;
        // The delay continuation runs on a thread-pool thread; posting to _sync runs Retry on the
        // context that created this object, when it had one.
        _ = Task.Delay(600).ContinueWith(_ =>
        {
            if (_sync != null)
                _sync.Post(_ => Retry(source), null);
            else
                Retry(source);
        });
    }

    void Retry(string source)
    {
        try
        {
            // Gives up if the object was disposed, or if Play switched to another source during
            // the delay.
            if (_disposing || _engine == null || _source != source)
                return;
            CreateEngine();
            _engine.SetSource(source).CheckError();
            _engine.Load();
            _engine.Play().CheckError();
            Log.Write("视频播放已自动重试: " + source);
        }
        catch (Exception ex)
        {
            Log.Write("视频重试失败: " + ex.Message);
        }
        finally
        {
            // Cleared even when the retry throws; _retried keeps a later error of the same Play
            // from scheduling another retry.
            _retrying = false;
        }
    }

    public string GetDiagnostics()
    {
        if (_engine == null)
            return "引擎未创建";
        return $"state={_engine.ReadyState} time={_engine.CurrentTime:F2}s paused={_engine.IsPaused} " +
               $"size={_engine.NativeVideoSize.Width}x{_engine.NativeVideoSize.Height}";
    }

    public void Dispose()
    {
        // Set first so that an Error event raised during Shutdown does not schedule a retry.
        _disposing = true;
        if (_engine != null)
        {
            try { _engine.Shutdown(); } catch { }
            _engine.Dispose();
            _engine = null;
        }
        _factory?.Dispose();
        _factory = null;
        _hwnd = IntPtr.Zero;
        _source = null;
    }
}
