using ZenmeRa.Widgets;

namespace ZenmeRa.Tests;

/// <summary>The CPU and memory widgets' figures, read through the Win32 stand-in from /proc.</summary>
public sealed class SystemMonitorTests
{
    [Fact]
    public void Cpu_IsReadyWithOneValuePerCore_AndRisesWhileTheCoresAreBusy()
    {
        NextSnapshot(1);
        var start = CoreTimes();
        var idle = NextSnapshot(1);
        var end = CoreTimes();
        Assert.True(idle.Ready);
        Assert.Equal(Environment.ProcessorCount, idle.CpuCores.Length);
        // Each core reads what /proc/stat's cpuN line gives for it over about the same second (the
        // margin covers the few ms between the sample and these reads on a shared runner).
        for (var i = 0; i < end.Length; i++)
        {
            var share = 1 - (double)(end[i].Idle - start[i].Idle) / Math.Max(1, end[i].Total - start[i].Total);
            Assert.InRange(idle.CpuCores[i], share - 0.25, share + 0.25);
        }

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
    public void Memory_TotalIsMemTotalOfProcMeminfo_AndAppsKernelAndCacheMakeUpTheUsedMemory()
    {
        var line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
        var kb = long.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
        var snapshot = NextSnapshot(1);
        Assert.Equal(kb / 1024.0 / 1024.0, snapshot.MemTotalGb, 6);
        // The page cache (Buffers + Cached) is never empty on a running machine.
        Assert.True(snapshot.MemCacheGb > 0);
        Assert.Equal(snapshot.MemUsedGb, snapshot.MemAppsGb + snapshot.MemKernelGb + snapshot.MemCacheGb, 6);
    }

    /// <summary>Each core's idle (idle + iowait) and total ticks from /proc/stat's cpuN lines.</summary>
    static (long Idle, long Total)[] CoreTimes() => File.ReadLines("/proc/stat")
        .Where(l => l.Length > 3 && l.StartsWith("cpu") && char.IsDigit(l[3]))
        .Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(7).Select(long.Parse).ToArray())
        .Select(f => (f[3] + f[4], f.Sum()))
        .ToArray();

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
