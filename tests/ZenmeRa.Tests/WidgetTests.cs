/*
 * Tests the desktop widgets against the running program. Commands go in as JSON, and results are
 * read back from the widgets messages, from widgets.json in the data directory, and from the
 * preview PNGs and the X windows. Window counts are taken before a change and awaited afterwards
 * with WaitWindows, since windows appear only after the message. Mouse and keyboard input goes
 * through xdotool via Drag and Xdotool, with sleeps between steps so the program sees each event.
 * The last test calls WidgetConfig's sanitising, placement and formatting rules directly, without
 * starting the program.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Text.Json;
using ZenmeRa.Widgets;

namespace ZenmeRa.Tests;

/// <summary>
/// Desktop widgets through the page's messages to the real program; what is painted is read from
/// the preview PNGs' pixels, the windows are counted on the X display.
/// </summary>
public sealed class WidgetTests
{
    /// <summary>
    /// Every widget kind the page can add. The first test adds them in this order and expects the
    /// same order back.
    /// </summary>
    static readonly string[] Kinds = ["clock", "wave", "text", "disk", "date", "cpu", "gpu", "memory", "image"];

    [Fact]
    public void Add_EachKind_GivesAWindowAPreviewAndAStoredItem_AndAnUnknownKindAClock()
    {
        using var app = new AppProcess();
        var windows = Windows();
        foreach (var kind in Kinds.Append("bogus")) app.Send(new { cmd = "addWidget", kind });
        // Ten additions, nine kinds plus bogus, so the message is awaited until all ten are
        // listed. The unknown kind comes back as clock, which is why clock is appended to the
        // expected types.
        var widgets = Items(app.WaitFor("widgets", m => Items(m).Length == 10));

        Assert.Equal(Kinds.Append("clock"), widgets.Select(w => w.GetProperty("type").GetString()));
        foreach (var w in widgets)
        {
            using var preview = Preview(app, w);
            Assert.Equal(w.GetProperty("width").GetInt32(), preview.Width);
            // A preview must be exactly as wide as the widget's configured width and have more
            // than 100 pixels with any alpha.
            Assert.True(Count(preview, c => c.A > 0) > 100, w.GetProperty("type").GetString() + " painted nothing");
        }
        Assert.Equal(Kinds.Append("clock"), Store(app).GetProperty("items").EnumerateArray().Select(i => i.GetProperty("type").GetString()));
        // Each widget adds one top-level window, ten in all.
        WaitWindows(windows + 10);
    }

    [Fact]
    public void Update_ChangesThePreview_AndKeepsTheType()
    {
        using var app = new AppProcess();
        app.Send(new { cmd = "addWidget", kind = "text" });
        var before = Items(app.WaitFor("widgets", m => Items(m).Length == 1))[0];
        using var old = Preview(app, before);
        // The plain text widget starts with no red pixels, so any red later comes from the accent.
        Assert.Equal(0, Count(old, IsRed));

        // The whole object as the page got it, edited as its form would, and a kind it may not change.
        var widget = JsonSerializer.Deserialize<Dictionary<string, object?>>(before.GetRawText())!;
        // Changes style, accent, width and content, and sets type to clock to check that the
        // stored type stays text.
        widget["style"] = "outline"; widget["accent"] = "#FF0000"; widget["width"] = 400; widget["content"] = "你好"; widget["type"] = "clock";
        app.Send(new { cmd = "updateWidget", widget });
        // The width of 400 marks the message that carries the update.
        var after = Items(app.WaitFor("widgets", m => Items(m)[0].GetProperty("width").GetInt32() == 400))[0];

        using var now = Preview(app, after);
        Assert.Equal(400, now.Width);
        Assert.True(Count(now, IsRed) > 50, "the red accent does not show");
        Assert.Equal("描边", after.GetProperty("styleName").GetString());
        var stored = Store(app).GetProperty("items")[0];
        Assert.Equal("text", stored.GetProperty("type").GetString());
        Assert.Equal("#FF0000", stored.GetProperty("accent").GetString());
        Assert.Equal("你好", stored.GetProperty("content").GetString());
    }

    [Fact]
    public void EnableAndDelete_CloseAndReopenTheWindow_AndDeleteRemovesIt()
    {
        using var app = new AppProcess();
        var windows = Windows();
        app.Send(new { cmd = "addWidget", kind = "clock" });
        app.Send(new { cmd = "addWidget", kind = "date" });
        // The first widget's id is the one toggled and deleted. The second widget stays, so the
        // counts fall to one extra window rather than none.
        var id = Items(app.WaitFor("widgets", m => Items(m).Length == 2))[0].GetProperty("id").GetString();
        WaitWindows(windows + 2);

        app.Send(new { cmd = "setWidgetEnabled", id, enabled = false });
        app.WaitFor("widgets", m => !Items(m)[0].GetProperty("enabled").GetBoolean());
        // Disabling closes its window, so the count drops by one while the widget stays listed
        // with enabled false.
        WaitWindows(windows + 1);
        Assert.False(Store(app).GetProperty("items")[0].GetProperty("enabled").GetBoolean());

        app.Send(new { cmd = "setWidgetEnabled", id, enabled = true });
        app.WaitFor("widgets", m => Items(m)[0].GetProperty("enabled").GetBoolean());
        WaitWindows(windows + 2);

        // Deleting removes both the window and the stored item.
        app.Send(new { cmd = "deleteWidget", id });
        app.WaitFor("widgets", m => Items(m).Length == 1);
        WaitWindows(windows + 1);
        Assert.DoesNotContain(Store(app).GetProperty("items").EnumerateArray(), i => i.GetProperty("id").GetString() == id);
    }

    [Fact]
    public void EditLayout_TheMouseMovesAndResizesTheWidget_SavedAsFree()
    {
        using var app = new AppProcess();
        app.Send(new { cmd = "addWidget", kind = "clock" });
        var clock = Items(app.WaitFor("widgets", m => Items(m).Length == 1))[0];
        var id = clock.GetProperty("id").GetString();
        var (w, h) = (clock.GetProperty("width").GetInt32(), clock.GetProperty("height").GetInt32());
        // A top-right clock on a screen with no panels: the working area is the whole screen.
        var screenWidth = int.Parse(Xdotool("getdisplaygeometry").Split(' ')[0]);
        // A top-right anchor puts the left edge at screen width minus widget width minus offsetX.
        // For example, a 1920-wide screen, a 200-wide clock and offsetX 20 give x = 1700, and y is
        // offsetY.
        var (x, y) = (screenWidth - w - clock.GetProperty("offsetX").GetInt32(), clock.GetProperty("offsetY").GetInt32());

        app.Send(new { cmd = "beginWidgetDrag", id });
        // The state asked after a command shows the command was taken in; the window then settles.
        app.State();
        // Gives the window time to enter edit mode before the mouse goes down.
        Thread.Sleep(1000);
        // Grabs the clock at its centre and drags it 100 px left and 50 px down. The widget
        // becomes free-anchored at the new corner with its width unchanged.
        Drag(x + w / 2, y + h / 2, -100, 50);
        var moved = Items(app.WaitFor("widgets", m => Items(m)[0].GetProperty("anchor").GetString() == "free"))[0];
        Assert.Equal((x - 100, y + 50, w), (moved.GetProperty("posX").GetInt32(), moved.GetProperty("posY").GetInt32(), moved.GetProperty("width").GetInt32()));

        // The bottom-right handle sits 5 px in from the corner.
        Drag(x - 100 + w - 5, y + 50 + h - 5, 60, 30);
        // The resize grows the widget by 60 by 30 while its left edge stays put.
        var resized = Items(app.WaitFor("widgets", m => Items(m)[0].GetProperty("width").GetInt32() == w + 60))[0];
        Assert.Equal((x - 100, h + 30), (resized.GetProperty("posX").GetInt32(), resized.GetProperty("height").GetInt32()));

        app.Send(new { cmd = "endWidgetDrag" });
        app.State();
        Thread.Sleep(500);
        // After endWidgetDrag, the same kind of drag must move nothing, so the stored position and
        // width are still those set in edit mode.
        Drag(x - 100 + w / 2, y + 50 + h / 2, 80, 0);
        Thread.Sleep(1000);
        var stored = Store(app).GetProperty("items")[0];
        Assert.Equal(("free", x - 100, w + 60), (stored.GetProperty("anchor").GetString(), stored.GetProperty("posX").GetInt32(), stored.GetProperty("width").GetInt32()));
        // The style and z-order calls of edit mode (the Win32 stand-in on Mono) went through.
        Assert.DoesNotContain("处理界面消息失败", app.ReadLog());
    }

    [Fact]
    public void Images_PickedInTheDialog_AtMostNine_GridAndCarouselShowThem_ClearEmpties()
    {
        using var app = new AppProcess();
        // Eleven images: red, green and blue first, then eight grey, two more than the nine a
        // widget keeps.
        var colors = new[] { Color.Red, Color.Lime, Color.Blue }.Concat(Enumerable.Repeat(Color.Gray, 8)).ToArray();
        // Solid writes each as a 60x60 PNG and returns its full path, which is the text typed into
        // the dialog.
        var names = colors.Select((color, i) => Solid(app, $"p{i:00}.png", color)).ToArray();
        app.Send(new { cmd = "addWidget", kind = "image" });
        var id = Items(app.WaitFor("widgets", m => Items(m).Length == 1))[0].GetProperty("id").GetString();

        // Mono's file dialog, opened fresh in the copy's own HOME, has the file name box focused and
        // takes the quoted full paths from it. With no window manager, keys go to the window under
        // the pointer, so the pointer is put on the dialog's centre first.
        var windows = WindowIds();
        app.Send(new { cmd = "pickWidgetImages", id });
        WaitWindows(windows.Length + 1);
        // The dialog is the one window id that was not present before the command.
        var dialog = WindowIds().Except(windows).Single();
        Thread.Sleep(500);
        Xdotool($"mousemove --window {dialog} --polar 0 0");
        Xdotool($"type --delay 10 '{string.Join(" ", names.Select(n => $"\"{n}\""))}'");
        Xdotool("key Return");
        var picked = Items(app.WaitFor("widgets", m => Items(m)[0].GetProperty("images").GetArrayLength() > 0))[0];
        // Only the first nine picked paths are kept, in the order given.
        Assert.Equal(names.Take(9), picked.GetProperty("images").EnumerateArray().Select(i => i.GetString()));

        var widget = JsonSerializer.Deserialize<Dictionary<string, object?>>(picked.GetRawText())!;
        widget["style"] = "grid";
        app.Send(new { cmd = "updateWidget", widget });
        // Grid style: the pixels at 1/6, 3/6 and 5/6 of the width, at mid-height, must read
        // exactly red, lime and blue, the first three images from left to right.
        using (var grid = Preview(app, Items(app.WaitFor("widgets", m => Items(m)[0].GetProperty("style").GetString() == "grid"))[0]))
            Assert.Equal(colors.Take(3).Select(c => c.ToArgb()), new[] { 1, 3, 5 }.Select(s => grid.GetPixel(grid.Width * s / 6, grid.Height / 2).ToArgb()));

        widget["style"] = "carousel";
        app.Send(new { cmd = "updateWidget", widget });
        // Carousel style: the pixel at 5/6 of the width, at mid-height, must be pure red, the
        // first image.
        using (var carousel = Preview(app, Items(app.WaitFor("widgets", m => Items(m)[0].GetProperty("style").GetString() == "carousel"))[0]))
            Assert.Equal(Color.Red.ToArgb(), carousel.GetPixel(carousel.Width * 5 / 6, carousel.Height / 2).ToArgb());

        app.Send(new { cmd = "clearWidgetImages", id });
        // Clearing empties the list, and the preview then has no red pixels left from the first
        // image.
        using var empty = Preview(app, Items(app.WaitFor("widgets", m => Items(m)[0].GetProperty("images").GetArrayLength() == 0))[0]);
        Assert.Equal(0, Count(empty, IsRed));
    }

    [Fact]
    public void Rain_StaysOnAcrossARestart_AndOffClosesIt()
    {
        using var app = new AppProcess();
        var windows = Windows();
        app.Send(new { cmd = "setRain", enabled = true });
        Assert.True(app.WaitFor("widgets").GetProperty("rainEnabled").GetBoolean());
        // Rain adds one top-level window of its own.
        WaitWindows(windows + 1);

        app.Restart();
        // The setting is read back after the restart, and the rain window opens again.
        Assert.True(app.State().GetProperty("rainEnabled").GetBoolean());
        WaitWindows(windows + 1);

        app.Send(new { cmd = "setRain", enabled = false });
        Assert.False(app.WaitFor("widgets").GetProperty("rainEnabled").GetBoolean());
        WaitWindows(windows);
    }

    [Fact]
    public void Restart_BringsTheWidgetsBackWithTheirWindows()
    {
        using var app = new AppProcess();
        var windows = Windows();
        foreach (var kind in new[] { "clock", "memory", "text" }) app.Send(new { cmd = "addWidget", kind });
        var ids = Items(app.WaitFor("widgets", m => Items(m).Length == 3)).Select(w => w.GetProperty("id").GetString()).ToList();
        app.Restart();
        // The same ids come back in the same order after the restart, each with its window.
        Assert.Equal(ids, Items(app.State()).Select(w => w.GetProperty("id").GetString()));
        WaitWindows(windows + 3);
    }

    [Fact]
    public void Rules_SanitizeFromJsonPlacementAndFormats()
    {
        // Every field is set out of range or to an unknown value.
        var wild = new WidgetConfig { Type = "wave", Width = 5, Height = 99999, BgAlpha = 7, TextAlpha = -1, BarCount = 500, CarouselSeconds = 0, Sensitivity = 9, FontSize = 1, Radius = -3, AccentColor = "red", Style = "odd" };
        wild.Sanitize();
        // Sanitize clamps and replaces values. Width 5 rises to 120 and height 99999 falls to
        // 3000. BgAlpha 7 becomes 1, TextAlpha -1 becomes 0, and 500 bars become 96. A carousel of
        // 0 seconds becomes 5, sensitivity 9 becomes 3, font size 1 becomes 9 and radius -3
        // becomes 0.
        Assert.Equal((120, 3000, 1d, 0d, 96, 5, 3d, 9f, 0), (wild.Width, wild.Height, wild.BgAlpha, wild.TextAlpha, wild.BarCount, wild.CarouselSeconds, wild.Sensitivity, wild.FontSize, wild.Radius));
        // An accent that is not a hex colour becomes a fixed default. An unknown style is kept as
        // given, and StyleName still returns a name for it under the wave kind.
        Assert.Equal(("#22D3EE", "odd", "柱状"), (wild.AccentColor, wild.Style, WidgetConfig.StyleName("wave", wild.Style)));

        // What BuildWidgets writes comes back whole, the accents included.
        var json = """{"id":"a1","type":"text","textColor":"#102030","accent":"#FF0000","accent2":"#00FF00","bgColor":"#000000","bgAlpha":0.5,"anchor":"free","posX":7,"posY":9,"width":300,"height":80,"images":["x.png"],"preview":null,"styleName":"描边"}""";
        var read = WidgetConfig.FromJson(json);
        // BgFill combines bgColor with bgAlpha: black at 0.5 gives alpha 128, which is 0.5 of 255
        // rounded. Accent is the parsed accent hex.
        Assert.Equal(("a1", "#FF0000", "#00FF00", Color.FromArgb(255, 0, 0).ToArgb(), Color.FromArgb(128, 0, 0, 0).ToArgb()),
            (read.Id, read.AccentColor, read.AccentColor2, read.Accent.ToArgb(), read.BgFill.ToArgb()));

        var area = Screen.PrimaryScreen!.WorkingArea;
        var size = new Size(200, 100);
        // A free anchor returns posX and posY as they are.
        Assert.Equal(new Point(7, 9), WidgetConfig.ComputePlacement(read, size));
        // Bottom-right subtracts size and offset from the working area's far edges: right minus
        // 200 minus 30, and bottom minus 100 minus 20.
        Assert.Equal(new Point(area.Right - 230, area.Bottom - 120), WidgetConfig.ComputePlacement(new WidgetConfig { Anchor = "bottomRight", OffsetX = 30, OffsetY = 20 }, size));
        // A top anchor centres horizontally, at left plus half of (width minus 200), and adds
        // offsetY to the top.
        Assert.Equal(new Point(area.Left + (area.Width - 200) / 2, area.Top + 5), WidgetConfig.ComputePlacement(new WidgetConfig { Anchor = "top", OffsetY = 5 }, size));

        var day = new DateTime(2026, 3, 2, 15, 4, 5);
        // One fixed afternoon time is checked in three date formats, a 12-hour clock and the short
        // weekday name.
        Assert.Equal(("March 2, 2026", "Monday, March 2", "2026年3月2日", "下午 3:04", "周一"),
            (new WidgetConfig { DateFormat = "en" }.FormatDate(day), new WidgetConfig { DateFormat = "enWeek" }.FormatDate(day),
             new WidgetConfig { DateFormat = "cn" }.FormatDate(day), new WidgetConfig { ClockFormat = "12h" }.FormatTime(day),
             WidgetConfig.Weekday(day.DayOfWeek, false)));
    }

    /// <summary>
    /// The widgets array of a message. Both widgets and state messages carry it, since the restart
    /// test reads it from State.
    /// </summary>
    static JsonElement[] Items(JsonElement message) => message.GetProperty("widgets").EnumerateArray().ToArray();

    /// <summary>
    /// Reads the saved file directly, so assertions see what was persisted rather than what was
    /// sent to the page. Clone detaches the element from the parsed document.
    /// </summary>
    static JsonElement Store(AppProcess app) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(app.DataDir, "widgets.json"))).RootElement.Clone();

    /// <summary>The PNG behind the page's preview address, read into memory so the file stays free.</summary>
    static Bitmap Preview(AppProcess app, JsonElement widget)
    {
        var url = widget.GetProperty("preview").GetString()!;
        // Drops the fixed prefix and any query string, then unescapes the rest into a path
        // relative to the base directory.
        var relative = Uri.UnescapeDataString(url.Substring("https://minwall.local/".Length).Split('?')[0]);
        using var file = new Bitmap(Path.Combine(app.BaseDir, relative));
        return new Bitmap(file);
    }

    static int Count(Bitmap bitmap, Func<Color, bool> match)
    {
        var n = 0;
        for (var y = 0; y < bitmap.Height; y++)
            for (var x = 0; x < bitmap.Width; x++)
                if (match(bitmap.GetPixel(x, y))) n++;
        return n;
    }

    /// <summary>
    /// A pixel counts as red when its alpha is above 40 and R beats both G and B by more than 40,
    /// so grey and white pixels do not count.
    /// </summary>
    static bool IsRed(Color c) => c.A > 40 && c.R > c.G + 40 && c.R > c.B + 40;

    static string Solid(AppProcess app, string name, Color color)
    {
        using var bitmap = new Bitmap(60, 60);
        using (var g = Graphics.FromImage(bitmap)) g.Clear(color);
        var path = Path.Combine(app.BaseDir, name);
        bitmap.Save(path, ImageFormat.Png);
        return path;
    }

    static string Xdotool(string arguments)
    {
        // Standard output is read to the end before waiting for exit, so a full pipe cannot block
        // the child. The trimmed text is returned.
        using var process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output.Trim();
    }

    /// <summary>The visible top-level windows on the display (the program's form, widgets, rain).</summary>
    static string[] WindowIds() => Xdotool("search --onlyvisible --maxdepth 1 --name ^").Split('\n').Where(l => l.Length > 0).ToArray();

    static int Windows() => WindowIds().Length;

    /// <summary>
    /// Polls up to 50 times at 200 ms, about 10 seconds, then asserts the count.
    /// </summary>
    static void WaitWindows(int expected)
    {
        for (var i = 0; i < 50 && Windows() != expected; i++) Thread.Sleep(200);
        Assert.Equal(expected, Windows());
    }

    static void Drag(int x, int y, int dx, int dy)
    {
        // Moves to the start, presses, then moves in four quarter steps. With dx -100 the points
        // are -25, -50, -75 and -100 from the start. The pauses let the program handle each event
        // before the next.
        Xdotool($"mousemove {x} {y}");
        Thread.Sleep(300);
        Xdotool("mousedown 1");
        Thread.Sleep(200);
        for (var step = 1; step <= 4; step++) { Xdotool($"mousemove {x + dx * step / 4} {y + dy * step / 4}"); Thread.Sleep(100); }
        Xdotool("mouseup 1");
        Thread.Sleep(300);
    }
}
