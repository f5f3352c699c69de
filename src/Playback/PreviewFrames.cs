/*
 * Builds short hover-preview frame sequences for videos, taking up to the first two seconds at
 * about twelve frames per second, scaled to at most 320 pixels wide and saved as JPEGs in a folder
 * per video. GetFrames returns cached paths, or starts one background Generate per path and
 * returns null. Generate reuses frames already on disk or decodes them through Media Foundation,
 * stores the result in Cache and raises Ready with the path. Gate guards Cache and Loading, and
 * DecodeLock lets only one decode run at a time.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using Vortice.MediaFoundation;

namespace ZenmeRa.Playback;

internal static class PreviewFrames
{
    const int FrameWidth = 320;
    const double Seconds = 2.0;
    const int Fps = 12;

    static readonly object Gate = new();
    static readonly Dictionary<string, string[]> Cache = new(StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> Loading = new(StringComparer.OrdinalIgnoreCase);
    static readonly SemaphoreSlim DecodeLock = new(1, 1);

    public static event Action<string>? Ready;

    public static string[]? GetFrames(string videoPath)
    {
        lock (Gate)
        {
            if (Cache.TryGetValue(videoPath, out var cached))
                return cached;
            // A false result means a Generate for this path is already running, so no second task
            // is started.
            if (!Loading.Add(videoPath))
                return null;
        }

        _ = Task.Run(() => Generate(videoPath));
        return null;
    }

    static void Generate(string path)
    {
        string[]? frames = null;
        try
        {
            // The folder is named from a hash of the lower-cased path, so differently cased
            // spellings of one file share a folder.
            var dir = Path.Combine(AppPaths.DataDir, "previews", Hash(path));
            Directory.CreateDirectory(dir);
            var existing = Directory.GetFiles(dir, "f*.jpg").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
            // Eight or more f*.jpg files count as an earlier finished run; the names are
            // zero-padded (f000, f001, ...), so ordinal order is frame order.
            if (existing.Length >= 8)
            {
                frames = existing;
            }
            else
            {
                DecodeLock.Wait();
                try
                {
                    var bitmaps = Decode(path, FrameWidth, Seconds, Fps);
                    if (bitmaps is { Count: > 0 })
                    {
                        var list = new List<string>(bitmaps.Count);
                        for (var i = 0; i < bitmaps.Count; i++)
                        {
                            var file = Path.Combine(dir, $"f{i:D3}.jpg");
                            bitmaps[i].Save(file, ImageFormat.Jpeg);
                            list.Add(file);
                        }
                        frames = [.. list];
                    }
                    if (bitmaps != null)
                        foreach (var b in bitmaps)
                            b.Dispose();
                }
                finally
                {
                    DecodeLock.Release();
                }
            }
        }
        catch (Exception ex)
        {
            Log.Write("生成视频预览失败 " + path + " : " + ex.Message);
        }

        lock (Gate)
        {
            Loading.Remove(path);
            // The entry is stored even when frames is null after a failed or empty decode, so
            // later GetFrames calls return that null from Cache instead of starting another
            // decode.
            Cache[path] = frames!;
        }
        Ready?.Invoke(path);
    }

    static string Hash(string path)
    {
        var bytes = System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(path.ToLowerInvariant()));
        return Convert.ToHexString(bytes)[..12];
    }

    static List<Bitmap>? Decode(string path, int maxWidth, double seconds, int fps)
    {
        EnsureMediaFoundation();
        var list = new List<Bitmap>();
        IMFAttributes? attrs = null;
        IMFSourceReader? reader = null;
        try
        {
            attrs = MediaFactory.MFCreateAttributes(1);
            // Video processing lets the source reader convert decoded frames to the RGB32 type
            // requested below.
            attrs.Set(SourceReaderAttributeKeys.EnableVideoProcessing, 1u);
            reader = MediaFactory.MFCreateSourceReaderFromURL(path, attrs);
            reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
            reader.SetStreamSelection(SourceReaderIndex.FirstVideoStream, true);

            using (var rgb = MediaFactory.MFCreateMediaType())
            {
                rgb.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                rgb.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
                reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, rgb);
            }

            int width, height;
            using (var current = reader.GetCurrentMediaType(SourceReaderIndex.FirstVideoStream))
            {
                // FrameSize packs the width into the high 32 bits and the height into the low 32
                // bits, so 1920x1080 splits into 1920 and 1080.
                var size = current.GetUInt64(MediaTypeAttributeKeys.FrameSize);
                width = (int)(size >> 32);
                height = (int)(size & 0xFFFFFFFF);
            }
            if (width <= 0 || height <= 0)
                return list;

            // Samples are chosen by timestamp. With fps 12 the step is about 0.083 s, so a sample
            // is kept once its time reaches 0, 0.083, 0.167 and so on, and the samples in between
            // are skipped. Reading stops after seconds, which is 20,000,000 ticks for 2 s.
            var step = 1.0 / Math.Max(1, fps);
            var target = 0.0;
            var limitTicks = (long)(seconds * TimeSpan.TicksPerSecond);
            var guard = 0;

            while (true)
            {
                using var sample = reader.ReadSample(SourceReaderIndex.FirstVideoStream,
                    SourceReaderControlFlag.None, out _, out var streamFlags, out var timestamp);

                if ((streamFlags & SourceReaderFlag.EndOfStream) != 0)
                    break;
                // Null samples that are not end-of-stream are skipped, and guard ends the loop
                // after 60 of them in total.
                if (sample == null)
                {
                    if (++guard > 60)
                        break;
                    continue;
                }
                if (timestamp > limitTicks)
                    break;
                if (timestamp < target * TimeSpan.TicksPerSecond)
                    continue;

                var bmp = ToBitmap(sample, width, height, maxWidth);
                if (bmp != null)
                    list.Add(bmp);
                target += step;
            }
        }
        finally
        {
            reader?.Dispose();
            attrs?.Dispose();
        }

        if (list.Count == 0)
            Log.Write("预览抽帧为空: " + path);
        return list;
    }

    static Bitmap? ToBitmap(IMFSample sample, int width, int height, int maxWidth)
    {
        using var buffer = sample.ConvertToContiguousBuffer();
        buffer.Lock(out var ptr, out _, out var current2d);
        try
        {
            // The stride is the larger of width*4 and the buffer's row length derived from its
            // size, which allows for padded rows; a width of 1280 gives at least 5120.
            var stride = Math.Max(width * 4, (height > 0 ? current2d / height : width * 4));
            using var view = new Bitmap(width, height, stride, PixelFormat.Format32bppRgb, ptr);
            // view points straight into the locked buffer, so it is copied before Unlock runs in
            // the finally block.
            using var copy = new Bitmap(view);
            if (width <= maxWidth)
                return new Bitmap(copy);

            // The height keeps the aspect ratio: 1920x1080 at a maxWidth of 320 gives 180.
            var h = Math.Max(1, (int)(height * (maxWidth / (double)width)));
            var scaled = new Bitmap(maxWidth, h);
            using (var g = Graphics.FromImage(scaled))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(copy, 0, 0, maxWidth, h);
            }
            return scaled;
        }
        finally
        {
            buffer.Unlock();
        }
    }

    static void EnsureMediaFoundation()
    {
        if (_mfStarted)
            return;
        // The flag is checked again under the lock so that concurrent Generate tasks call
        // MFStartup only once.
        lock (typeof(PreviewFrames))
        {
            if (_mfStarted)
                return;
            MediaFactory.MFStartup();
            _mfStarted = true;
        }
    }

    static bool _mfStarted;
}
