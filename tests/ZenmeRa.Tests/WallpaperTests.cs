/*
 * Drives the program's wallpaper commands end to end. Each test starts an AppProcess and writes
 * real media into its wallpapers folder with ffmpeg or System.Drawing. It then sends JSON commands
 * and waits for the state, status, preview or log output they cause. Get reads nested JSON values
 * as text so assertions compare strings, and Rescan and WaitForLog poll with limits. The media
 * helpers are internal, so other test classes in the assembly can call them.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Text.Json;

namespace ZenmeRa.Tests;

public sealed class WallpaperTests
{
    /// <summary>
    /// Media is written to a wallpapers folder under the app's base directory, and the program
    /// scans that folder.
    /// </summary>
    static string Root(AppProcess app) => Path.Combine(app.BaseDir, "wallpapers");

    /// <summary>
    /// Walks the named properties in turn and throws on a missing one. A string comes back as
    /// itself and anything else as ToString's text, so a boolean reads as True or False, which the
    /// favorite checks compare against.
    /// </summary>
    static string? Get(JsonElement e, params string[] names)
    {
        foreach (var name in names) e = e.GetProperty(name);
        return e.ValueKind == JsonValueKind.String ? e.GetString() : e.ToString();
    }

    static void Ffmpeg(string args)
    {
        // -v error limits ffmpeg's output to errors, and -y lets it overwrite an existing file
        // instead of stopping at a prompt. The exit-code check fails the test on any encoding
        // error.
        using var p = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + args) { UseShellExecute = false })!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    /// <summary>Three seconds of ffmpeg's 640x360 test pattern as H.264 MP4.</summary>
    internal static string MakeVideo(AppProcess app)
    {
        var file = Path.Combine(Root(app), "clip.mp4");
        Ffmpeg($"-f lavfi -i testsrc=size=640x360:rate=25:duration=3 -pix_fmt yuv420p \"{file}\"");
        return file;
    }

    /// <summary>
    /// Writes a 640x360 solid orange PNG named still.png in the wallpapers folder and returns its
    /// full path.
    /// </summary>
    internal static string MakeImage(AppProcess app)
    {
        var file = Path.Combine(Root(app), "still.png");
        using var bitmap = new Bitmap(640, 360);
        using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.Orange);
        bitmap.Save(file, ImageFormat.Png);
        return file;
    }

    static List<JsonElement> Rescan(AppProcess app)
    {
        app.Send(new { cmd = "rescanWallpapers" });
        // Waits for a state whose wallpaper list is no longer empty, so the scan has found at
        // least one file. The elements are copied into a list for the caller.
        return [.. app.WaitFor("state", s => s.GetProperty("wallpapers").GetArrayLength() > 0).GetProperty("wallpapers").EnumerateArray()];
    }

    static void WaitForLog(AppProcess app, string text)
    {
        // Polls the log up to 150 times at 100 ms, about 15 seconds, then asserts, so a timeout
        // fails with the log's text in the message.
        for (var i = 0; i < 150 && !app.ReadLog().Contains(text); i++) Thread.Sleep(100);
        Assert.Contains(text, app.ReadLog());
    }

    [Fact]
    public void Rescan_ListsVideosAndImagesWithTheirSizes()
    {
        using var app = new AppProcess();
        var video = MakeVideo(app);
        var image = MakeImage(app);
        // A text file in the same folder must not be listed, which the count of two below checks.
        File.WriteAllText(Path.Combine(Root(app), "notes.txt"), "not a wallpaper");

        var items = Rescan(app);

        Assert.Equal(2, items.Count);
        foreach (var (file, kind) in new[] { (video, "video"), (image, "image") })
        {
            // Items are matched by file name without extension, and the reported size must equal
            // the file's length in bytes.
            var item = Assert.Single(items, i => Get(i, "name") == Path.GetFileNameWithoutExtension(file));
            Assert.Equal(kind, Get(item, "kind"));
            Assert.Equal(new FileInfo(file).Length, item.GetProperty("size").GetInt64());
        }
    }

    [Fact]
    public void Play_SetsImagesAndVideos_AndAFailureKeepsTheWallpaperBefore()
    {
        using var app = new AppProcess();
        var video = MakeVideo(app);
        var image = MakeImage(app);

        app.Send(new { cmd = "play", path = image });
        app.WaitFor("state", s => Get(s, "host", "path") == image && Get(s, "host", "kind") == "image");
        app.Send(new { cmd = "play", path = video });
        app.WaitFor("state", s => Get(s, "host", "path") == video && Get(s, "host", "kind") == "video");

        // A missing file must produce the failure status while the host keeps the video that was
        // set just before.
        app.Send(new { cmd = "play", path = Path.Combine(Root(app), "missing.png") });
        app.WaitFor("status", m => Get(m, "text")!.StartsWith("设置壁纸失败"));
        Assert.Equal(video, Get(app.State(), "host", "path"));

        // A file that cannot be decoded is set, and the engine's error reaches the page.
        var broken = Path.Combine(Root(app), "broken.mp4");
        File.WriteAllText(broken, "not a video");
        app.Send(new { cmd = "play", path = broken });
        app.WaitFor("status", m => Get(m, "text")!.StartsWith("播放失败"));
    }

    [Fact]
    public void GetPreview_GivesJpegFramesOfTheVideo_AndNothingForAnImage()
    {
        using var app = new AppProcess();
        var video = MakeVideo(app);
        var image = MakeImage(app);

        app.Send(new { cmd = "getPreview", path = video });
        var frames = app.WaitFor("preview", m => Get(m, "path") == video, 60000).GetProperty("frames").EnumerateArray()
            .Select(f => f.GetString()!).ToList();

        // At least eight frames are expected. Each address is turned back into a file under the
        // base directory by dropping the fixed prefix and unescaping the rest.
        Assert.True(frames.Count >= 8, $"{frames.Count} frames");
        var files = frames.Select(url =>
        {
            Assert.StartsWith("https://minwall.local/", url);
            return Path.Combine(app.BaseDir, Uri.UnescapeDataString(url.Substring("https://minwall.local/".Length)));
        }).ToList();
        foreach (var file in files)
        {
            using var frame = Image.FromFile(file);
            Assert.Equal(320, frame.Width);
            Assert.Equal(ImageFormat.Jpeg, frame.RawFormat);
        }
        // The first frame is ffmpeg's own first frame at that size (colours in the right order).
        var reference = Path.Combine(app.BaseDir, "reference.png");
        // Scales ffmpeg's first frame to 320x180. The loop below samples every third pixel, 60
        // rows by 107 columns, 6420 points. The mean of the summed absolute R, G and B differences
        // must stay below 30.
        Ffmpeg($"-i \"{video}\" -frames:v 1 -s 320x180 \"{reference}\"");
        using (var first = new Bitmap(files[0]))
        using (var expected = new Bitmap(reference))
        {
            long diff = 0, count = 0;
            for (var y = 0; y < 180; y += 3)
                for (var x = 0; x < 320; x += 3, count++)
                {
                    Color a = first.GetPixel(x, y), b = expected.GetPixel(x, y);
                    diff += Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B);
                }
            Assert.True(diff / count < 30, $"mean difference {diff / count}");
        }

        app.Send(new { cmd = "getPreview", path = image });
        WaitForLog(app, "生成视频预览失败 " + image);
        // The state request after the log line lets messages sent before it arrive, so the check
        // on Seen can find no preview for the image.
        app.State();
        Assert.DoesNotContain(app.Seen, m => Get(m, "type") == "preview" && Get(m, "path") == image);
    }

    [Fact]
    public void Favorite_IsKeptAcrossARestart()
    {
        using var app = new AppProcess();
        MakeImage(app);
        // Rescan must find exactly the one image, and its reported path is what the favorite
        // command names.
        var path = Get(Assert.Single(Rescan(app)), "path");

        app.Send(new { cmd = "favorite", path });
        var state = app.WaitFor("state", s => Get(s, "reason") == "favorite");
        Assert.Equal("True", Get(state.GetProperty("wallpapers")[0], "favorite"));

        // After the restart, the state is awaited until the rescanned list is non-empty, and then
        // the flag must still be set.
        app.Restart();
        state = app.State(s => s.GetProperty("wallpapers").GetArrayLength() > 0);
        Assert.Equal("True", Get(state.GetProperty("wallpapers")[0], "favorite"));
    }

    [Fact]
    public void OpenWallpaperFolder_MakesTheFolder_AndLogsWhenNoFileManagerAnswers()
    {
        using var app = new AppProcess();
        // The folder is removed first, so the command has to create it again. With no file manager
        // on the machine, opening it fails and is logged.
        Directory.Delete(Root(app), true);

        app.Send(new { cmd = "openWallpaperFolder" });

        WaitForLog(app, "打开文件夹失败");
        Assert.True(Directory.Exists(Root(app)));
    }
}
