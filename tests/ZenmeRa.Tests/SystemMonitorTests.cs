using ZenmeRa.Widgets;

namespace ZenmeRa.Tests;

/// <summary>The CPU and memory widgets' figures, read through the Win32 stand-in from /proc.</summary>
public sealed class SystemMonitorTests
{
    [Fact]
    public void Cpu_IsReadyWithOneValuePerCore_AndRisesWhileTheCoresAreBusy()
    {
        var idle = NextSnapshot(2);
        Assert.True(idle.Ready);
        Assert.Equal(Environment.ProcessorCount, idle.CpuCores.Length);

        // One spinning thread per core: the machine's own load must then read near full.
        var stop = false;
        var spinners = Enumerable.Range(0, Environment.ProcessorCount)
            .Select(_ => new Thread(() => { while (!Volatile.Read(ref stop)) { } })).ToList();
        spinners.ForEach(t => t.Start());
        // A timer tick that comes late is followed by one a few ms later, whose short reading is
        // coarse; so the busy reading is the first of a few samples that reaches high.
        var busy = idle;
        try { for (var i = 0; i < 5 && !(busy.CpuPercent >= 60); i++) busy = NextSnapshot(i == 0 ? 2 : 1); }
        finally { Volatile.Write(ref stop, true); spinners.ForEach(t => t.Join()); }

        // Not compared with the idle reading: other work on the machine may already have filled it.
        // The test runner shares the cores, so a spinner may lose part of a second to it.
        Assert.InRange(busy.CpuPercent, 60f, 100f);
        Assert.True(busy.CpuCores.Max() > 0.8f);
    }

    [Fact]
    public void Memory_TotalIsMemTotalOfProcMeminfo()
    {
        var line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
        var kb = long.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
        Assert.Equal(kb / 1024.0 / 1024.0, NextSnapshot(1).MemTotalGb, 6);
    }

    /// <summary>Waits for the given number of fresh samples (one a second) and returns the last.</summary>
    static MonitorSnapshot NextSnapshot(int samples)
    {
        var snapshot = SystemMonitor.Snapshot;
        var deadline = DateTime.UtcNow.AddSeconds(10);
        for (var seen = 0; seen < samples && DateTime.UtcNow < deadline; Thread.Sleep(50))
            if (SystemMonitor.Snapshot is var next && next != snapshot) { snapshot = next; seen++; }
        return snapshot;
    }
}
