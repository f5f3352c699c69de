// Stand-in for Vortice.MediaFoundation (Media Foundation through Vortice), which is served for no
// target. Only what VideoWallpaper and PreviewFrames call. The source reader hands decoding to Debian's
// ffprobe/ffmpeg on PATH; the media engine keeps a renderer's state and clock but draws nothing.
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Vortice.MediaFoundation;

public readonly struct Result
{
    readonly int _code;
    internal Result(int code) => _code = code;
    public void CheckError() { if (_code < 0) throw new COMException($"Media Foundation 0x{_code:X8}", _code); }
}

public enum SourceReaderIndex { FirstVideoStream = unchecked((int)0xFFFFFFFC), AllStreams = unchecked((int)0xFFFFFFFE) }
[Flags] public enum SourceReaderControlFlag { None = 0 }
[Flags] public enum SourceReaderFlag { None = 0, EndOfStream = 2 }
public enum MediaEngineCreateFlags { None = 0 }
public enum MediaEngineEvent { LoadedMetadata, Play, Pause, TimeUpdate, Error }

public static class SourceReaderAttributeKeys { public static readonly Guid EnableVideoProcessing = Guid.NewGuid(); }
public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = Guid.NewGuid();
    public static readonly Guid Subtype = Guid.NewGuid();
    public static readonly Guid FrameSize = Guid.NewGuid();
}
public static class MediaTypeGuids { public static readonly Guid Video = Guid.NewGuid(); }
public static class VideoFormatGuids { public static readonly Guid Rgb32 = Guid.NewGuid(); }
public sealed class AttributeKey { public Guid Guid { get; } = Guid.NewGuid(); }
public static class MediaEngineAttributeKeys { public static readonly AttributeKey PlaybackHwnd = new(); }

public class IMFAttributes : IDisposable
{
    readonly Dictionary<Guid, object> _values = new();
    public void Set(Guid key, uint value) => _values[key] = value;
    public void Set(Guid key, ulong value) => _values[key] = value;
    public void Set(Guid key, Guid value) => _values[key] = value;
    // A key never set fails, as MF_E_ATTRIBUTENOTFOUND does.
    public ulong GetUInt64(Guid key) => (ulong)_values[key];
    public void Dispose() { }
}
public sealed class IMFMediaType : IMFAttributes { }

public sealed class IMFMediaBuffer : IDisposable
{
    readonly byte[] _data;
    GCHandle _pin;
    internal IMFMediaBuffer(byte[] data) => _data = data;
    // The frame is pinned from Lock to Unlock, so the address handed out cannot move meanwhile.
    public void Lock(out IntPtr buffer, out int maxLength, out int currentLength)
    {
        if (!_pin.IsAllocated) _pin = GCHandle.Alloc(_data, GCHandleType.Pinned);
        buffer = _pin.AddrOfPinnedObject();
        maxLength = currentLength = _data.Length;
    }
    public void Unlock() { if (_pin.IsAllocated) _pin.Free(); }
    public void Dispose() => Unlock();
}

public sealed class IMFSample : IDisposable
{
    readonly byte[] _frame;
    internal IMFSample(byte[] frame) => _frame = frame;
    public IMFMediaBuffer ConvertToContiguousBuffer() => new(_frame);
    public void Dispose() { }
}

public sealed class IMFSourceReader : IDisposable
{
    readonly string _path;
    readonly FFmpeg.Info _info;
    Process? _ffmpeg;
    long _frames;

    internal IMFSourceReader(string path) { _path = path; _info = FFmpeg.Probe(path); }

    // Only the first video stream is ever decoded, and always to 32-bit RGB, the one type asked for.
    public void SetStreamSelection(SourceReaderIndex index, bool selected) { }
    public void SetCurrentMediaType(SourceReaderIndex index, IMFMediaType type) { }

    public IMFMediaType GetCurrentMediaType(SourceReaderIndex index)
    {
        var type = new IMFMediaType();
        type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        type.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
        type.Set(MediaTypeAttributeKeys.FrameSize, (ulong)_info.Width << 32 | (uint)_info.Height);
        return type;
    }

    public IMFSample? ReadSample(SourceReaderIndex index, SourceReaderControlFlag flags, out int actualStreamIndex, out SourceReaderFlag streamFlags, out long timestamp)
    {
        actualStreamIndex = 0;
        // ffmpeg puts out frames at the stream's average rate (dropping or repeating), so frame n starts at n / rate.
        if (_ffmpeg == null)
        {
            _ffmpeg = FFmpeg.Start("ffmpeg", $"-v error -nostdin -i {FFmpeg.Quote(_path)} -map 0:v:0 -f rawvideo -pix_fmt bgra -r {_info.Rate} -");
            _ffmpeg.BeginErrorReadLine();
        }
        timestamp = (long)(_frames * 10_000_000 / _info.Fps);
        var frame = new byte[_info.Width * _info.Height * 4];
        var stream = _ffmpeg.StandardOutput.BaseStream;
        for (int read = 0, n; read < frame.Length; read += n)
            if ((n = stream.Read(frame, read, frame.Length - read)) == 0)
            {
                streamFlags = SourceReaderFlag.EndOfStream;
                return null;
            }
        streamFlags = SourceReaderFlag.None;
        _frames++;
        return new IMFSample(frame);
    }

    public void Dispose()
    {
        try { if (_ffmpeg is { HasExited: false }) _ffmpeg.Kill(); } catch { }
        _ffmpeg?.Dispose();
    }
}

public static class MediaFactory
{
    // Nothing to start: each source reader runs its own ffmpeg.
    public static void MFStartup() { }
    public static IMFAttributes MFCreateAttributes(int initialSize) => new();
    public static IMFSourceReader MFCreateSourceReaderFromURL(string url, IMFAttributes? attributes) => new(url);
    public static IMFMediaType MFCreateMediaType() => new();
}

public delegate void MediaEngineNotifyCallback(MediaEngineEvent mediaEvent, nuint param1, int param2);

public sealed class IMFMediaEngine : IDisposable
{
    const int InvalidArg = unchecked((int)0x80070057), ShutDown = unchecked((int)0xC00D3E85);
    readonly MediaEngineNotifyCallback _notify;
    string? _source;
    double _duration, _position;
    DateTime _started;
    bool _shutdown;

    internal IMFMediaEngine(MediaEngineNotifyCallback notify) => _notify = notify;

    public bool Loop { get; set; }
    public bool AutoPlay { get; set; }
    public double Volume { get; set; }
    public bool Muted { get; set; }
    public int ReadyState { get; private set; }
    public bool IsPaused { get; private set; } = true;
    public Size NativeVideoSize { get; private set; }

    public double CurrentTime
    {
        get
        {
            var t = _position + (IsPaused ? 0 : (DateTime.UtcNow - _started).TotalSeconds);
            return _duration <= 0 ? t : Loop ? t % _duration : Math.Min(t, _duration);
        }
    }

    public Result SetSource(string url)
    {
        if (_shutdown || string.IsNullOrEmpty(url)) return new(_shutdown ? ShutDown : InvalidArg);
        _source = url;
        _position = _duration = ReadyState = 0;
        NativeVideoSize = Size.Empty;
        return default;
    }

    // Loading is a probe of the file; events come on the caller's thread.
    public void Load()
    {
        if (_shutdown || _source == null) return;
        FFmpeg.Info info;
        try { info = FFmpeg.Probe(_source); }
        catch (Exception)
        {
            // 4: the source is not supported (the HTML5 media error codes the engine reports).
            _notify(MediaEngineEvent.Error, 4, 0);
            return;
        }
        NativeVideoSize = new Size(info.Width, info.Height);
        _duration = info.Duration;
        ReadyState = 4; // a local file is all there
        _notify(MediaEngineEvent.LoadedMetadata, 0, 0);
        if (AutoPlay) Play();
    }

    public Result Play()
    {
        if (_shutdown) return new(ShutDown);
        if (!IsPaused) return default;
        _started = DateTime.UtcNow;
        IsPaused = false;
        _notify(MediaEngineEvent.Play, 0, 0);
        return default;
    }

    public Result Pause()
    {
        if (_shutdown) return new(ShutDown);
        if (IsPaused) return default;
        _position = CurrentTime;
        IsPaused = true;
        _notify(MediaEngineEvent.Pause, 0, 0);
        return default;
    }

    public void Shutdown() { _position = CurrentTime; IsPaused = _shutdown = true; }
    public void Dispose() { }
}

public sealed class IMFMediaEngineClassFactory : IDisposable
{
    // The window handle in the attributes goes unused: nothing is drawn.
    public IMFMediaEngine CreateInstance(MediaEngineCreateFlags flags, IMFAttributes attributes, MediaEngineNotifyCallback callback) => new(callback);
    public void Dispose() { }
}

static class FFmpeg
{
    internal sealed record Info(int Width, int Height, string Rate, double Fps, double Duration);

    public static Info Probe(string path)
    {
        using var p = Start("ffprobe", "-v error -select_streams v:0 -show_entries stream=width,height,avg_frame_rate:format=format_name,duration -of default=nw=1 " + Quote(path));
        var error = p.StandardError.ReadToEndAsync();
        var values = new Dictionary<string, string>();
        foreach (var line in p.StandardOutput.ReadToEnd().Split('\n'))
            if (line.Split(['='], 2) is [var key, var value]) values[key] = value.Trim();
        p.WaitForExit();
        string Get(string key) => values.TryGetValue(key, out var v) ? v : "";
        var format = Get("format_name");
        // Media Foundation opens no still images (ffprobe gives them as one-frame streams).
        if (!int.TryParse(Get("width"), out var w) || !int.TryParse(Get("height"), out var h) || format is "image2" or "gif" || format.EndsWith("_pipe"))
            throw new COMException("Unsupported byte stream type " + (error.Result.Trim() is { Length: > 0 } e ? e : format), unchecked((int)0xC00D36C4));
        var rate = Get("avg_frame_rate");
        var parts = rate.Split('/');
        // A stream without an average rate ("0/0") is read at 25 frames a second.
        if (parts.Length != 2 || !double.TryParse(parts[0], out var num) || !double.TryParse(parts[1], out var den) || num <= 0 || den <= 0)
            (rate, num, den) = ("25", 25, 1);
        double.TryParse(Get("duration"), NumberStyles.Float, CultureInfo.InvariantCulture, out var duration);
        return new Info(w, h, rate, num / den, duration);
    }

    // Standard input is redirected too: the program's own is the page's message channel.
    public static Process Start(string exe, string args) => Process.Start(new ProcessStartInfo(exe, args)
    {
        UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
    })!;

    public static string Quote(string path) => "\"" + path.Replace("\"", "\\\"") + "\"";
}
