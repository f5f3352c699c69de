using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ZenmeRa.Tests;

/// <summary>
/// The program as a user starts it: a copy of its build output in a folder of its own, run under
/// Mono, spoken to through the WebView2 stand-in (a JSON line in on stdin, the page's messages out
/// on stdout). The copy keeps its data across Restart, as the real program's folder does.
/// </summary>
internal sealed class AppProcess : IDisposable
{
    static readonly string Output = FindOutput();
    readonly BlockingCollection<string> _lines = new();
    Process _process = null!;

    public string BaseDir { get; }
    public string DataDir => Path.Combine(BaseDir, "data");
    public List<JsonElement> Seen { get; } = [];

    public AppProcess()
    {
        BaseDir = Path.Combine(Path.GetTempPath(), "zenmera-test-" + Guid.NewGuid().ToString("N")[..8]);
        Copy(Output, BaseDir);
        Launch();
    }

    /// <summary>Closes the window as the page does, waits for the exit, and starts again in the same folder.</summary>
    public void Restart()
    {
        Send(new { cmd = "winClose" });
        _process.WaitForExit(15000);
        Kill();
        Launch();
    }

    public void Send(object message) => SendLine(JsonSerializer.Serialize(message));

    public void SendLine(string line)
    {
        _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
    }

    /// <summary>Reads posted messages until one of the type matches; everything read stays in Seen.</summary>
    public JsonElement WaitFor(string type, Func<JsonElement, bool>? match = null, int timeoutMs = 15000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero || !_lines.TryTake(out var line, left))
                throw new TimeoutException($"no \"{type}\" message in {timeoutMs} ms; log:\n{ReadLog()}");
            if (!line.StartsWith("{")) continue;
            var message = JsonDocument.Parse(line).RootElement.Clone();
            Seen.Add(message);
            if (message.TryGetProperty("type", out var t) && t.GetString() == type && (match == null || match(message)))
                return message;
        }
    }

    /// <summary>Sends init and returns the state it answers with.</summary>
    public JsonElement State(Func<JsonElement, bool>? match = null, int timeoutMs = 15000)
    {
        Send(new { cmd = "init" });
        return WaitFor("state", match, timeoutMs);
    }

    public string ReadLog()
    {
        var file = Path.Combine(DataDir, "zenmera.log");
        try { return File.Exists(file) ? File.ReadAllText(file) : ""; } catch (IOException) { return ""; }
    }

    public bool HasExited => _process.HasExited;

    public bool WaitForExit(int timeoutMs) => _process.WaitForExit(timeoutMs);

    void Launch()
    {
        bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        // In a process group of its own (setsid keeps the pid), so that Kill also ends what it started.
        var info = new ProcessStartInfo(windows ? Path.Combine(BaseDir, "ZenmeRa.exe") : "setsid")
        {
            Arguments = windows ? "" : "mono --debug ZenmeRa.exe",
            WorkingDirectory = BaseDir,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // A HOME of its own: Mono keeps the file dialog's size, last folder and recent names there,
        // so each copy starts as a new user's would, whatever earlier runs left in the account.
        info.EnvironmentVariables["HOME"] = Directory.CreateDirectory(Path.Combine(BaseDir, "home")).FullName;
        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // The first state arrives once the form has loaded the page; by then it reads stdin.
        WaitFor("state", timeoutMs: 30000);
    }

    public void Dispose()
    {
        try { Kill(); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
        try { Directory.Delete(BaseDir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Ends the program and, under Mono, its whole process group: a child that Mono had forked but
    /// not yet started when the program was killed waits for it forever, holding the program's X
    /// connection, so its windows would stay on the display for the tests after.
    /// </summary>
    void Kill()
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) { if (!_process.HasExited) _process.Kill(); }
        else kill(-_process.Id, 9);
    }

    [DllImport("libc", SetLastError = true)]
    static extern int kill(int pid, int signal);

    static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        // Only the page: data, wallpapers and music made by a hand-started run stay behind.
        if (Directory.Exists(Path.Combine(from, "Web"))) Copy(Path.Combine(from, "Web"), Path.Combine(to, "Web"));
    }

    /// <summary>The program's own build output (src/bin/&lt;configuration&gt;/net48), found from this test's folder.</summary>
    static string FindOutput()
    {
        var testDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var configuration = Path.GetFileName(Path.GetDirectoryName(testDir))!;
        for (var dir = new DirectoryInfo(testDir); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "src", "ZenmeRa.csproj")))
                return Path.Combine(dir.FullName, "src", "bin", configuration, "net48");
        throw new DirectoryNotFoundException("src/ZenmeRa.csproj not found above " + testDir);
    }
}
