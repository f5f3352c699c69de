// SKELETON - to be replaced: stand-in for Vortice.MediaFoundation.
namespace Vortice.MediaFoundation;

public readonly struct Result
{
    public void CheckError() { }
}

public enum SourceReaderIndex { FirstVideoStream = unchecked((int)0xFFFFFFFC), AllStreams = unchecked((int)0xFFFFFFFE) }
[Flags] public enum SourceReaderControlFlag { None = 0 }
[Flags] public enum SourceReaderFlag { None = 0, EndOfStream = 2 }
public enum MediaEngineCreateFlags { None = 0 }
public enum MediaEngineEvent { LoadStart = 1, LoadedMetadata = 1002, Play = 6, Pause = 7, TimeUpdate = 1009, Error = 1011 }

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
    public void Set(Guid key, uint value) { }
    public void Set(Guid key, ulong value) { }
    public void Set(Guid key, Guid value) { }
    public ulong GetUInt64(Guid key) => 0;
    public void Dispose() { }
}
public sealed class IMFMediaType : IMFAttributes { }
public sealed class IMFMediaBuffer : IDisposable
{
    public void Lock(out IntPtr buffer, out int maxLength, out int currentLength) { buffer = IntPtr.Zero; maxLength = currentLength = 0; }
    public void Unlock() { }
    public void Dispose() { }
}
public sealed class IMFSample : IDisposable
{
    public IMFMediaBuffer ConvertToContiguousBuffer() => new();
    public void Dispose() { }
}
public sealed class IMFSourceReader : IDisposable
{
    public void SetStreamSelection(SourceReaderIndex index, bool selected) { }
    public void SetCurrentMediaType(SourceReaderIndex index, IMFMediaType type) { }
    public IMFMediaType GetCurrentMediaType(SourceReaderIndex index) => new();
    public IMFSample? ReadSample(SourceReaderIndex index, SourceReaderControlFlag flags, out int actualStreamIndex, out SourceReaderFlag streamFlags, out long timestamp)
    { actualStreamIndex = 0; streamFlags = SourceReaderFlag.EndOfStream; timestamp = 0; return null; }
    public void Dispose() { }
}
public static class MediaFactory
{
    public static void MFStartup() { }
    public static IMFAttributes MFCreateAttributes(int initialSize) => new();
    public static IMFSourceReader MFCreateSourceReaderFromURL(string url, IMFAttributes? attributes) => new();
    public static IMFMediaType MFCreateMediaType() => new();
}
public delegate void MediaEngineNotifyCallback(MediaEngineEvent mediaEvent, nuint param1, int param2);
public sealed class IMFMediaEngine : IDisposable
{
    public bool Loop { get; set; }
    public bool AutoPlay { get; set; }
    public double Volume { get; set; }
    public bool Muted { get; set; }
    public double CurrentTime => 0;
    public int ReadyState => 0;
    public bool IsPaused => true;
    public Size NativeVideoSize => Size.Empty;
    public Result SetSource(string url) => default;
    public void Load() { }
    public Result Play() => default;
    public Result Pause() => default;
    public void Shutdown() { }
    public void Dispose() { }
}
public sealed class IMFMediaEngineClassFactory : IDisposable
{
    public IMFMediaEngine CreateInstance(MediaEngineCreateFlags flags, IMFAttributes attributes, MediaEngineNotifyCallback callback) => new();
    public void Dispose() { }
}
