/*
 * Drives the music side of the program through its message interface and checks the state, player,
 * toast and log output it answers with. Each test starts its own program copy, writes generated
 * WAV files under music/files, rescans, waits for the expected track count, then sends commands
 * and waits for the matching message. Together the tests cover library scanning, playback controls
 * and loop modes, playlists kept across a restart, and categories whose moves and renames carry
 * pins and the play queue along. The helpers at the end wrap the waits and build the test audio.
 */
using System.Text;
using System.Text.Json;

namespace ZenmeRa.Tests;

public sealed class MusicTests
{
    [Fact]
    public void Library_ScansPlaysByIndexAndArtist_WithLyricsAndFolder()
    {
        using var app = new AppProcess();
        // Waiting for scanning to be false means the startup scan is no longer reading the folder
        // when it is deleted.
        app.State(s => !s.GetProperty("music").GetProperty("scanning").GetBoolean());
        // The folder is made again when the page asks to open it; no file manager answers here.
        Directory.Delete(Path.Combine(app.BaseDir, "music"), true);
        app.Send(new { cmd = "openMusicFolder" });
        // By the time the failed open is logged, the folder has already been made again, which the
        // next assert checks.
        Until(() => app.ReadLog().Contains("打开文件夹失败"));
        Assert.True(Directory.Exists(Path.Combine(app.BaseDir, "music")));

        var files = Files(app);
        Wav(Path.Combine(files, "a.wav"), 2);
        File.WriteAllText(Path.Combine(files, "a.lrc"), "[00:00.00]歌词");
        Wav(Path.Combine(files, "歌 - 歌手.wav"), 1);
        Wav(Path.Combine(files, "歌手名", "c.wav"), 1);
        File.WriteAllText(Path.Combine(files, "歌手名", "notes.txt"), "not music");
        // The fake mp3 is counted as a track and sorts first by its leading 0, which the skip
        // check below relies on; notes.txt is not counted, so there are four tracks in all.
        File.WriteAllText(Path.Combine(files, "0坏.mp3"), "not music either");
        var tracks = Rescan(app, 4).GetProperty("music");
        // Only the subfolder becomes a category; files at the top level belong to none.
        Assert.Equal(["歌手名"], tracks.GetProperty("categories").EnumerateArray().Select(c => c.GetString()));
        var a = tracks.GetProperty("tracks").EnumerateArray().Single(t => t.GetProperty("title").GetString() == "a");
        Assert.Equal(new FileInfo(Path.Combine(files, "a.wav")).Length, a.GetProperty("size").GetInt64());
        // The 2 s WAV holds 16000 samples at 8 kHz, so the duration read from it should land near
        // 2.
        Assert.InRange(a.GetProperty("duration").GetDouble(), 1.9, 2.1);

        app.Send(new { cmd = "playLocal", index = -1 });
        app.Send(new { cmd = "playLocal", index = 4 });
        // Index -1 and index 4, one past the last of four tracks, start nothing, so the path stays
        // null. The check relies on both commands being handled before the init that State sends.
        Assert.Equal(JsonValueKind.Null, app.State().GetProperty("player").GetProperty("path").ValueKind);

        var second = tracks.GetProperty("tracks")[1].GetProperty("path").GetString();
        app.Send(new { cmd = "playLocal", index = 1 });
        Player(app, p => p.GetProperty("path").GetString() == second && p.GetProperty("queue").GetString() == "本地音乐");

        app.Send(new { cmd = "playArtist", artist = "歌手名" });
        // The artist comes from the folder name for c.wav and from the part after " - " in the
        // file name for the other track; the queue is named after the artist that was asked for.
        Player(app, p => Path.GetFileName(p.GetProperty("path").GetString()) == "c.wav" && p.GetProperty("queue").GetString() == "歌手名");
        app.Send(new { cmd = "playArtist", artist = "歌手" });
        Player(app, p => Path.GetFileName(p.GetProperty("path").GetString()) == "歌 - 歌手.wav" && p.GetProperty("queue").GetString() == "歌手");

        // A track that does not open is logged and the next one plays.
        app.Send(new { cmd = "playLocal", index = 0 });
        // Index 0 is the fake mp3, so the player logs the skip and moves on to index 1, the same
        // track as before.
        Player(app, p => p.GetProperty("path").GetString() == second && p.GetProperty("queue").GetString() == "本地音乐");
        Assert.Contains("播放失败，跳过 " + Path.Combine(files, "0坏.mp3"), app.ReadLog());

        // An artist with no tracks still plays the given file, and the lrc file next to it is
        // reported with it.
        app.Send(new { cmd = "playArtist", artist = "其他", path = Path.Combine(files, "a.wav") });
        var player = Player(app, p => p.GetProperty("title").GetString() == "a");
        Assert.EndsWith("/music/files/a.lrc", player.GetProperty("lrc").GetString());
        // A generated WAV has no cover, so cover is null.
        Assert.Equal(JsonValueKind.Null, player.GetProperty("cover").ValueKind);
    }

    [Fact]
    public void Controls_PauseSkipSeekVolumeAndLoopModes()
    {
        using var app = new AppProcess();
        var files = Files(app);
        foreach (var name in new[] { "a", "b", "c" }) Wav(Path.Combine(files, name + ".wav"), 6);
        Rescan(app, 3);
        string Track(string name) => Path.Combine(files, name + ".wav");

        // Before anything plays the progress timer ticks once a second, so the first progress may
        // come up to a second in: a is known by its path, not by an early position.
        app.Send(new { cmd = "playLocal", index = 0 });
        Player(app, p => p.GetProperty("playing").GetBoolean() && p.GetProperty("path").GetString() == Track("a") && p.GetProperty("position").GetDouble() > 0);
        app.Send(new { cmd = "playerSeek", value = 1.5 });
        // The seek has to show up within half a second, faster than the once-a-second idle tick.
        Player(app, p => p.GetProperty("position").GetDouble() >= 1.5, 500);

        // Progress comes about four times a second while playing, and it advances.
        var start = DateTime.UtcNow;
        var seen = new List<double>();
        while (DateTime.UtcNow - start < TimeSpan.FromSeconds(1))
            seen.Add(Player(app, _ => true).GetProperty("position").GetDouble());
        // The range of 3 to 6 leaves room on either side of the four messages expected in one
        // second.
        Assert.InRange(seen.Count, 3, 6);
        Assert.True(seen[^1] > seen[0]);

        app.Send(new { cmd = "playerToggle" });
        // The position in the first paused message is the baseline for the range check below.
        var paused = Player(app, p => !p.GetProperty("playing").GetBoolean()).GetProperty("position").GetDouble();
        Thread.Sleep(500);
        // A block already on its way may still land; half a second of play would not.
        Assert.InRange(app.State().GetProperty("player").GetProperty("position").GetDouble(), paused, paused + 0.1);
        app.Send(new { cmd = "playerToggle" });
        Player(app, p => p.GetProperty("playing").GetBoolean());

        app.Send(new { cmd = "playerVolume", value = 0.3 });
        // 0.3 parses back from JSON to the same double, so an exact comparison holds.
        Player(app, p => p.GetProperty("volume").GetDouble() == 0.3);
        app.Send(new { cmd = "playerMute", value = true });
        Player(app, p => p.GetProperty("muted").GetBoolean());
        app.Send(new { cmd = "playerMute", value = false });
        // Unmuting brings back the volume that was set before muting instead of resetting it.
        Player(app, p => !p.GetProperty("muted").GetBoolean() && p.GetProperty("volume").GetDouble() == 0.3);

        app.Send(new { cmd = "playerNext" });
        Player(app, p => p.GetProperty("path").GetString() == Track("b"));
        app.Send(new { cmd = "playerPrev" });
        Player(app, p => p.GetProperty("path").GetString() == Track("a"));

        // Single repeats: after a seek near the end, a with an early position again.
        app.Send(new { cmd = "playerMode", mode = "single" });
        Player(app, p => p.GetProperty("mode").GetString() == "single");
        app.Send(new { cmd = "playerSeek", value = 5.8 });
        Player(app, p => p.GetProperty("position").GetDouble() >= 5.8);
        // A 6 s track sought to 5.8 ends about 0.2 s later; the second wait then sees a start
        // again from the top.
        Player(app, p => p.GetProperty("path").GetString() == Track("a") && p.GetProperty("position").GetDouble() < 1);

        app.Send(new { cmd = "playerMode", mode = "shuffle" });
        Player(app, p => p.GetProperty("mode").GetString() == "shuffle");
        app.Send(new { cmd = "playerNext" });
        // Shuffle only has to pick another track; which one it picked is kept for the list check
        // below.
        var shuffled = Player(app, p => p.GetProperty("path").GetString() != Track("a")).GetProperty("path").GetString();

        // List goes on to the next at the end, wrapping after c.
        app.Send(new { cmd = "playerMode", mode = "list" });
        app.Send(new { cmd = "playerSeek", value = 5.8 });
        // List mode plays the track after the shuffled one: b leads to c, and c wraps around to a.
        Player(app, p => p.GetProperty("path").GetString() == (shuffled == Track("b") ? Track("c") : Track("a")), 4000);
    }

    [Fact]
    public void Playlists_AreEditedPlayedAndKept()
    {
        using var app = new AppProcess();
        var files = Files(app);
        Wav(Path.Combine(files, "a.wav"), 2);
        Wav(Path.Combine(files, "b.wav"), 2);
        Rescan(app, 2);
        string a = Path.Combine(files, "a.wav"), b = Path.Combine(files, "b.wav");

        app.Send(new { cmd = "createPlaylist", name = "  " });
        app.Send(new { cmd = "createPlaylist", name = "删掉" });
        app.Send(new { cmd = "createPlaylist", name = " 歌单 " });
        // The blank name makes no playlist and the padded name is trimmed, so two lists remain, in
        // the order they were created.
        var lists = Playlists(app.WaitFor("state", s => Playlists(s).Count == 2));
        Assert.Equal(["删掉", "歌单"], lists.Select(p => p.GetProperty("name").GetString()));
        string id = lists[1].GetProperty("id").GetString()!;

        app.Send(new { cmd = "addTrack", playlistId = id, path = a });
        app.Send(new { cmd = "addTrack", playlistId = id, path = b });
        app.Send(new { cmd = "moveTrack", playlistId = id, from = 0, to = 1 });
        // Moving index 0 to index 1 turns a|b into b|a.
        app.WaitFor("state", s => Paths(s, id) == $"{b}|{a}");
        app.Send(new { cmd = "removeTrack", playlistId = id, path = a });
        app.WaitFor("state", s => Paths(s, id) == b);
        // Deleting the first list leaves only the one whose id is held.
        app.Send(new { cmd = "deletePlaylist", id = lists[0].GetProperty("id").GetString() });
        app.WaitFor("state", s => Playlists(s).Count == 1);

        app.Send(new { cmd = "playPlaylist", id });
        Player(app, p => p.GetProperty("path").GetString() == b && p.GetProperty("queue").GetString() == "歌单");

        // Restart closes the program with the page's own close command, so only what the program
        // saved on exit or earlier is kept.
        app.Restart();
        var kept = Playlists(app.State());
        Assert.Equal("歌单", Assert.Single(kept).GetProperty("name").GetString());
        Assert.Equal(b, Paths(app.State(), id));
    }

    [Fact]
    public void Categories_MoveAndRename_PinsAndQueueFollow()
    {
        using var app = new AppProcess();
        var files = Files(app);
        foreach (var name in new[] { "a", "b", "c" }) Wav(Path.Combine(files, name + ".wav"), 8);
        Rescan(app, 3);
        string a = Path.Combine(files, "a.wav"), b = Path.Combine(files, "b.wav"), c = Path.Combine(files, "c.wav");

        app.Send(new { cmd = "createCategory", name = "新分类" });
        Toast(app, "已新建分类「新分类」");
        app.Send(new { cmd = "createCategory", name = "新分类" });
        Toast(app, "分类名重复或包含非法字符");
        app.Send(new { cmd = "createCategory", name = "坏:名" });
        // A repeated name and a name with a colon are refused with the same toast.
        Toast(app, "分类名重复或包含非法字符");

        app.Send(new { cmd = "pinTrack", path = b });
        Toast(app, "已置顶");
        app.Send(new { cmd = "playLocal", index = 0 });
        Player(app, p => p.GetProperty("path").GetString() == a);
        app.Send(new { cmd = "moveTrackCategory", path = a, category = "新分类" });
        // The playing track cannot be moved; the refusal comes back only as a toast.
        Toast(app, "正在播放这首歌，切换后再分类");

        app.Send(new { cmd = "moveTrackCategory", path = b, category = "新分类" });
        Toast(app, "已移到「新分类」");
        // Moving a file into a category folder keeps its pin under the new path.
        Assert.True(Pinned(app.State(), Path.Combine(files, "新分类", "b.wav")));
        app.Send(new { cmd = "renameCategory", oldName = "新分类", newName = "改名" });
        Toast(app, "已改名为「改名」");
        string moved = Path.Combine(files, "改名", "b.wav");
        var state = app.State();
        Assert.Equal(["改名"], state.GetProperty("music").GetProperty("categories").EnumerateArray().Select(e => e.GetString()));
        Assert.True(Pinned(state, moved) && File.Exists(moved));
        app.Send(new { cmd = "playerNext" });
        // While a is playing, the queue follows the move and the rename, so next reaches b at its
        // renamed path.
        Player(app, p => p.GetProperty("path").GetString() == moved);

        // pinTrack toggles, so on a track that is already pinned it removes the pin.
        app.Send(new { cmd = "pinTrack", path = moved });
        Toast(app, "已取消置顶");
        app.Send(new { cmd = "pinTrack", path = c });
        Toast(app, "已置顶");
        app.Restart();
        // The wait asks for all three tracks, so the pin flags are read from a full scan.
        state = app.State(s => Tracks(s).Count() == 3);
        Assert.True(Pinned(state, c));
        Assert.False(Pinned(state, moved));
    }

    static string Files(AppProcess app) => Path.Combine(app.BaseDir, "music", "files");

    static JsonElement Rescan(AppProcess app, int count)
    {
        app.Send(new { cmd = "rescanMusic" });
        // A state with the right count but scanning still true is skipped, so the result of an
        // unfinished scan is never taken.
        return app.WaitFor("state", s => !s.GetProperty("music").GetProperty("scanning").GetBoolean() && Tracks(s).Count() == count);
    }

    static IEnumerable<JsonElement> Tracks(JsonElement state) => state.GetProperty("music").GetProperty("tracks").EnumerateArray();

    static bool Pinned(JsonElement state, string path) => Tracks(state).Single(t => t.GetProperty("path").GetString() == path).GetProperty("pinned").GetBoolean();

    static List<JsonElement> Playlists(JsonElement state) => [.. state.GetProperty("music").GetProperty("playlists").EnumerateArray()];

    static string Paths(JsonElement state, string id) => string.Join("|", Playlists(state)
        .Single(p => p.GetProperty("id").GetString() == id).GetProperty("tracks").EnumerateArray().Select(t => t.GetProperty("path").GetString()));

    /// <summary>
    /// Unwraps the player object both for the match and for the value returned.
    /// </summary>
    static JsonElement Player(AppProcess app, Func<JsonElement, bool> match, int timeoutMs = 10000) =>
        app.WaitFor("player", m => match(m.GetProperty("player")), timeoutMs).GetProperty("player");

    static void Toast(AppProcess app, string text) => app.WaitFor("toast", m => m.GetProperty("text").GetString() == text);

    static void Until(Func<bool> done)
    {
        // Polls up to 100 times at 100 ms, about ten seconds, then asserts once more, so a success
        // that comes late still passes.
        for (var i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
        Assert.True(done());
    }

    /// <summary>A 16-bit mono 8 kHz sine WAV of the given length.</summary>
    // A pulsing track is on and off every quarter second, so a spectrum of it has to move.
    internal static void Wav(string path, double seconds, bool pulse = false)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        int samples = (int)(8000 * seconds);
        using var w = new BinaryWriter(File.Create(path));
        w.Write(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size is the 36 header bytes after this field plus the data: 2 s gives 16000
        // samples, 32000 bytes of data and 32036 here.
        w.Write(36 + samples * 2);
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        // The fmt chunk is 16 bytes long: format 1 (PCM), one channel, 8000 Hz, 16000 bytes a
        // second, 2-byte frames, 16 bits a sample.
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data"));
        w.Write(samples * 2);
        // A 440 Hz sine at amplitude 8000 out of 32767; with pulse set, every odd block of 2000
        // samples, a quarter second each, is written as zero.
        for (int i = 0; i < samples; i++) w.Write((short)(pulse && i / 2000 % 2 == 1 ? 0 : Math.Sin(i * 2 * Math.PI * 440 / 8000) * 8000));
    }
}
