using System.Diagnostics;

namespace ZenmeRa.Tests;

/// <summary>The main window's own jobs through the real program, seen from X11 with xdotool and xwininfo.</summary>
public sealed class WindowTests
{
    [Fact]
    public void DragAndEdgeResize_FollowTheCursorWhileTheLeftButtonIsDown_AndClampToTheMinimumSize()
    {
        using var app = new AppProcess();
        app.State();
        var (x, y, w, h) = Geometry();

        Run($"mousemove {x + 200} {y + 200} mousedown 1");
        app.Send(new { cmd = "winDrag" });
        // The form takes the cursor's start when the command comes in: the state asked after it
        // shows it has, before the cursor moves on.
        app.State();
        Run($"mousemove {x + 250} {y + 220}");
        WaitGeometry((x + 50, y + 20, w, h));
        // The form reads the button from its event queue and the cursor live, so the move waits
        // until the release has been taken in, as a hand would.
        Run("mouseup 1");
        Thread.Sleep(500);
        Run($"mousemove {x + 400} {y + 400}");
        Thread.Sleep(300);
        Assert.Equal((x + 50, y + 20, w, h), Geometry());
        (x, y) = (x + 50, y + 20);

        Run($"mousemove {x + 300} {y + 300} mousedown 1");
        app.Send(new { cmd = "winResize", edge = "right" });
        app.State();
        Run($"mousemove {x + 400} {y + 300}");
        WaitGeometry((x, y, w + 100, h));
        // Far past the left edge: the width stops at 880 with the left edge kept.
        Run($"mousemove {x} {y + 300}");
        WaitGeometry((x, y, 880, h));
        Run("mouseup 1");
        Thread.Sleep(500);

        // Dragging the top-left corner past the bottom-right one keeps that corner and clamps to 880x600.
        Run($"mousemove {x + 100} {y + 100} mousedown 1");
        app.Send(new { cmd = "winResize", edge = "topleft" });
        app.State();
        Run($"mousemove {x + 700} {y + 700}");
        WaitGeometry((x, y + h - 600, 880, 600));
        Run("mouseup 1");
    }

    [Fact]
    public void WinMinMinimises_AndWinCloseEndsTheProgram()
    {
        // Minimising is the window manager's job on X11; Xvfb has none of its own.
        using var wm = Process.Start(new ProcessStartInfo("openbox") { UseShellExecute = false, RedirectStandardError = true })!;
        try
        {
            using var app = new AppProcess();
            app.State();
            app.Send(new { cmd = "winMin" });
            Wait(() => Xwininfo().Contains("IsUnMapped"), "minimised");
            app.Send(new { cmd = "winClose" });
            Assert.True(app.WaitForExit(15000), "still running after winClose");
        }
        finally { wm.Kill(); }
    }

    [Fact]
    public void LineThatIsNotJson_AndUnknownCmd_AreLogged_AndTheProgramGoesOn()
    {
        using var app = new AppProcess();
        app.SendLine("not json");
        app.Send(new { cmd = "noSuchCmd" });
        app.State();
        var log = app.ReadLog();
        Assert.Contains("处理界面消息失败", log);
        Assert.Contains("未知的界面消息: noSuchCmd", log);
    }

    static string Run(string args, string tool = "xdotool")
    {
        using var p = Process.Start(new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    static string Window() => Run("search --name ^ZenmeRa$").Split('\n')[0];

    static string Xwininfo() => Run("-id " + Window(), "xwininfo");

    static (int X, int Y, int W, int H) Geometry()
    {
        var info = Xwininfo();
        int Field(string name) => int.Parse(info.Split('\n').First(l => l.Trim().StartsWith(name)).Split(':')[1]);
        return (Field("Absolute upper-left X"), Field("Absolute upper-left Y"), Field("Width"), Field("Height"));
    }

    static void WaitGeometry((int, int, int, int) expected)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (Geometry() != expected && DateTime.UtcNow < deadline) Thread.Sleep(50);
        Assert.Equal(expected, Geometry());
    }

    static void Wait(Func<bool> done, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!done() && DateTime.UtcNow < deadline) Thread.Sleep(100);
        Assert.True(done(), what);
    }
}
