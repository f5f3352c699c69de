/*
 * Starts the program in a folder of its own and drives it through its message interface, checking
 * how music follows the wallpaper and how the wave widget follows playback. The first test ties a
 * playlist to a video and a single track to an image, then switches between wallpapers and waits
 * each time for the player to start the tied music. The second reads the widget's pixels off the
 * screen, before and during playback of a pulsing track, and counts how many of them changed.
 */
using System.Text.Json;
using ZenmeRa.Widgets;

namespace ZenmeRa.Tests;

/// <summary>Jobs that run through two parts of the program at once.</summary>
public sealed class JoinedTests
{
    /// <summary>
    /// Returns null for a JSON null, so a missing path compares unequal to every file. Because this
    /// method is named Path, it hides System.IO.Path inside this class, which is why the tests
    /// write that one out in full.
    /// </summary>
    static string? Path(JsonElement e, string name) => e.GetProperty(name).ValueKind == JsonValueKind.Null ? null : e.GetProperty(name).GetString();

    /// <summary>
    /// Passes over player messages for other tracks or for a paused player, and returns only when
    /// this path is reported as playing.
    /// </summary>
    static void Player(AppProcess app, string path) =>
        app.WaitFor("player", m => Path(m.GetProperty("player"), "path") == path && m.GetProperty("player").GetProperty("playing").GetBoolean());

    static void Wallpaper(AppProcess app, string path)
    {
        app.Send(new { cmd = "play", path });
        // The state reports the shown wallpaper under host.path, so this returns only once the
        // switch has been applied.
        app.WaitFor("state", s => Path(s.GetProperty("host"), "path") == path);
    }

    [Fact]
    public void MusicTiedToAWallpaper_StartsWithIt()
    {
        using var app = new AppProcess();
        var video = WallpaperTests.MakeVideo(app);
        var image = WallpaperTests.MakeImage(app);
        var files = System.IO.Path.Combine(app.BaseDir, "music", "files");
        string one = System.IO.Path.Combine(files, "一.wav"), two = System.IO.Path.Combine(files, "二.wav");
        MusicTests.Wav(one, 6);
        MusicTests.Wav(two, 6);
        app.Send(new { cmd = "rescanMusic" });
        app.WaitFor("state", s => s.GetProperty("music").GetProperty("tracks").GetArrayLength() == 2);
        app.Send(new { cmd = "createPlaylist", name = "壁纸歌单" });
        var id = app.WaitFor("state", s => s.GetProperty("music").GetProperty("playlists").GetArrayLength() == 1)
            .GetProperty("music").GetProperty("playlists")[0].GetProperty("id").GetString();
        app.Send(new { cmd = "addTrack", playlistId = id, path = one });
        app.Send(new { cmd = "addTrack", playlistId = id, path = two });
        app.WaitFor("state", s => s.GetProperty("music").GetProperty("playlists")[0].GetProperty("tracks").GetArrayLength() == 2);

        // The playlist is assigned to whatever wallpaper is current, so the video has to be shown
        // first.
        Wallpaper(app, video);
        app.Send(new { cmd = "assignPlaylist", id });
        var state = app.WaitFor("state", s => s.GetProperty("current").ValueKind == JsonValueKind.Object);
        Assert.Equal("playlist", state.GetProperty("current").GetProperty("kind").GetString());
        Assert.Equal(id, state.GetProperty("current").GetProperty("value").GetString());
        Player(app, one);
        app.Send(new { cmd = "playerNext" });
        Player(app, two);
        // Leaving the video and coming back starts the playlist again at one, not at two where it
        // was left.
        Wallpaper(app, image);
        Wallpaper(app, video);
        Player(app, one);

        // A single track, tied to the image, likewise comes back with it.
        Wallpaper(app, image);
        app.Send(new { cmd = "assignTrack", path = two });
        Assert.Equal("track", app.WaitFor("state", s => s.GetProperty("current").ValueKind == JsonValueKind.Object
            && s.GetProperty("current").GetProperty("value").GetString() == two).GetProperty("current").GetProperty("kind").GetString());
        Player(app, two);
        // Each wallpaper brings back its own tie: the video brings its playlist from one, the
        // image brings the single track two.
        Wallpaper(app, video);
        Player(app, one);
        Wallpaper(app, image);
        Player(app, two);
    }

    [Fact]
    public void WaveWidget_BarsMoveWhileMusicPlays()
    {
        using var app = new AppProcess();
        MusicTests.Wav(System.IO.Path.Combine(app.BaseDir, "music", "files", "曲.wav"), 8, pulse: true);
        app.Send(new { cmd = "rescanMusic" });
        app.WaitFor("state", s => s.GetProperty("music").GetProperty("tracks").GetArrayLength() == 1);
        app.Send(new { cmd = "addWidget", kind = "wave" });
        var widget = WidgetConfig.FromJson(app.WaitFor("widgets", m => m.GetProperty("widgets").GetArrayLength() == 1)
            .GetProperty("widgets")[0].GetRawText());
        // ComputePlacement turns the stored config into a screen location, so these bounds cover
        // the widget where it is drawn on the display.
        var bounds = new Rectangle(WidgetConfig.ComputePlacement(widget, new Size(widget.Width, widget.Height)), new Size(widget.Width, widget.Height));
        // The wait gives the widget time to draw its idle bars before the silent frame is taken.
        Thread.Sleep(1000);
        var silent = Grab(bounds);

        app.Send(new { cmd = "playLocal", index = 0 });
        // A position past one second means playback has run long enough for the bars to respond.
        app.WaitFor("player", m => m.GetProperty("player").GetProperty("position").GetDouble() > 1);
        var frames = new List<Bitmap>();
        // Ten grabs taken 100 ms apart span about a second, which is four quarter-second on/off
        // pulses of the track.
        for (int i = 0; i < 10; i++, Thread.Sleep(100)) frames.Add(Grab(bounds));
        // The first check compares each frame with silence and the second compares later frames
        // with the first, so bars that rise once and then freeze fail the second check.
        Assert.True(frames.Max(f => Changed(silent, f)) > 200, "the bars did not rise with the music");
        Assert.True(frames.Skip(1).Max(f => Changed(frames[0], f)) > 100, "the bars did not follow the pulses");
    }

    static Bitmap Grab(Rectangle bounds)
    {
        var bitmap = new Bitmap(bounds.Width, bounds.Height);
        using var g = Graphics.FromImage(bitmap);
        g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        return bitmap;
    }

    static int Changed(Bitmap a, Bitmap b)
    {
        var count = 0;
        for (var y = 0; y < a.Height; y += 2)
            for (var x = 0; x < a.Width; x += 2)
                if (Math.Abs(a.GetPixel(x, y).GetBrightness() - b.GetPixel(x, y).GetBrightness()) > 0.15f) count++;
        return count;
    }
}
