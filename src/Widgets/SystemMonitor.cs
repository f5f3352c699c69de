/*
 * Collects CPU, memory and disk figures, plus GPU figures from nvidia-smi on demand, on a
 * one-second thread-pool timer. It publishes them as a MonitorSnapshot of init-only properties,
 * with disks as DiskSnapshot entries. The first read of Snapshot starts the timer. Each tick
 * derives per-core CPU load from the change in idle and busy times since the previous tick, and
 * reads physical memory with its cache and kernel shares. Disks refresh every 10 seconds, and the
 * GPU is queried at most every 2 seconds while SetGpuPolling has more enables than disables. Ready
 * stays false until the second CPU sample, and Demo supplies fixed figures for that time.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ZenmeRa.Widgets;

internal sealed class DiskSnapshot
{
    public string Name { get; init; } = "";
    public string Label { get; init; } = "";
    public double UsedGb { get; init; }
    public double TotalGb { get; init; }
    public float Percent { get; init; }
}

internal sealed class MonitorSnapshot
{
    public bool Ready { get; init; }
    public float CpuPercent { get; init; }
    public float[] CpuCores { get; init; } = Array.Empty<float>();
    public float[] CpuHistory { get; init; } = Array.Empty<float>();
    public string CpuName { get; init; } = "";
    public int Threads { get; init; }
    public double MemTotalGb { get; init; }
    public double MemUsedGb { get; init; }
    public double MemPercent { get; init; }
    public double MemAppsGb { get; init; }
    public double MemKernelGb { get; init; }
    public double MemCacheGb { get; init; }
    public double MemFreeGb { get; init; }
    public bool GpuAvailable { get; init; }
    public string GpuName { get; init; } = "";
    public float GpuPercent { get; init; }
    public float GpuTempC { get; init; }
    public double GpuMemUsedGb { get; init; }
    public double GpuMemTotalGb { get; init; }
    public List<DiskSnapshot> Disks { get; init; } = new();
}

internal static class SystemMonitor
{
    private static readonly object Gate = new();
    /// <summary>
    /// Recent CPU percentages, oldest first, capped at 40 by BuildHistory.
    /// </summary>
    private static readonly List<float> History = new();
    private const int SystemProcessorPerformanceInformation = 8;
    /// <summary>
    /// Bytes per GiB; every "Gb" value here is a byte count divided by this.
    /// </summary>
    private const double Gb = 1024.0 * 1024 * 1024;

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int infoClass, IntPtr info, int length, out int returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    [DllImport("psapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetPerformanceInfo(out PerformanceInfo info, uint size);

    private static MonitorSnapshot _snapshot = new();
    private static System.Threading.Timer? _timer;
    /// <summary>
    /// Per-core idle and busy times from the last tick. They stay empty until the first tick, which
    /// only stores them.
    /// </summary>
    private static long[] _prevIdle = Array.Empty<long>();
    private static long[] _prevTotal = Array.Empty<long>();
    private static string? _cpuName;
    private static DateTime _lastGpu = DateTime.MinValue;
    private static DateTime _lastDisk = DateTime.MinValue;
    /// <summary>
    /// Number of enabled GPU panels; nvidia-smi runs only while this is above zero.
    /// </summary>
    private static int _gpuUsers;
    private static int _sampling;
    /// <summary>
    /// Latest GPU reading, reused between refreshes. It is null until read and after a failed
    /// query.
    /// </summary>
    private static GpuReading? _gpu;

    private static List<DiskSnapshot> _disks = new();

    public static MonitorSnapshot Snapshot
    {
        get
        {
            // The first read starts sampling. Until the first tick publishes, callers get the
            // default snapshot, whose Ready is false and whose totals are zero.
            EnsureStarted();
            lock (Gate) return _snapshot;
        }
    }

    /// <summary>显卡查询要外启进程(nvidia-smi), 仅在有显卡面板时启用, 全部关闭立刻停.</summary>
    public static void SetGpuPolling(bool enabled)
    {
        // Calls are counted, so each enable needs its own disable. The count stays at zero or
        // above, so an extra disable does nothing.
        lock (Gate) _gpuUsers = Math.Max(0, _gpuUsers + (enabled ? 1 : -1));
    }

    private static void EnsureStarted()
    {
        // The unlocked check spares every read the lock. The second check under Gate makes sure
        // only one timer is created.
        if (_timer != null) return;
        lock (Gate)
        {
            if (_timer != null) return;
            _cpuName = ReadCpuName();
            // The CPU name is read once. Due time 0 runs the first tick at once, and later ticks
            // follow every 1000 ms.
            _timer = new System.Threading.Timer(_ => Update(), null, 0, 1000);
        }
    }

    private static void Update()
    {
        // A tick that comes while the last one still samples (nvidia-smi may take up to two
        // seconds) is skipped, so the CPU baselines and the GPU time stamp have one writer.
        if (Interlocked.Exchange(ref _sampling, 1) == 1) return;
        try
        {
            SampleCpu(out var cpuPercent, out var cores, out var ready);
            SampleMemory(out var memTotal, out var memUsed, out var memFree, out var memCache, out var memKernel);

            // GPU and disk results are cached and published unchanged until their interval passes.
            // After polling is turned off, the last GPU reading stays in _gpu and is still
            // published.
            if (_gpuUsers > 0 && DateTime.UtcNow - _lastGpu > TimeSpan.FromSeconds(2))
            {
                _gpu = ReadGpu();
                _lastGpu = DateTime.UtcNow;
            }
            if (DateTime.UtcNow - _lastDisk > TimeSpan.FromSeconds(10))
            {
                _disks = ReadDisks();
                _lastDisk = DateTime.UtcNow;
            }

            GpuReading? gpu;
            lock (Gate) gpu = _gpu;

            // MemPercent is used over total, or 0 when total is 0; for example, 7.2 of 16 GB gives
            // 45.
            var snap = new MonitorSnapshot
            {
                Ready = ready,
                CpuPercent = cpuPercent,
                CpuCores = cores,
                CpuHistory = BuildHistory(cpuPercent),
                CpuName = _cpuName ?? "CPU",
                Threads = Environment.ProcessorCount,
                MemTotalGb = memTotal,
                MemUsedGb = memUsed,
                MemPercent = memTotal > 0 ? memUsed / memTotal * 100 : 0,
                MemAppsGb = Math.Max(0, memUsed - memCache - memKernel),
                MemKernelGb = memKernel,
                MemCacheGb = memCache,
                MemFreeGb = memFree,
                GpuAvailable = gpu != null,
                GpuName = gpu?.Name ?? "",
                GpuPercent = gpu?.Percent ?? 0,
                GpuTempC = gpu?.TempC ?? 0,
                GpuMemUsedGb = gpu?.MemUsedGb ?? 0,
                GpuMemTotalGb = gpu?.MemTotalGb ?? 0,
                Disks = _disks,
            };

            // The snapshot is built first and swapped in one step, so readers get either the old
            // object or the new one.
            lock (Gate) _snapshot = snap;
        }
        catch (Exception ex)
        {
            // A failed tick only logs, and the previous snapshot stays published.
            Log.Write($"系统监控采样失败: {ex.Message}");
        }
        finally
        {
            Volatile.Write(ref _sampling, 0);
        }
    }

    /// <summary>
    /// Appends the value and drops the oldest entries past 40. It returns a copy, so a published
    /// snapshot doesn't change with later appends.
    /// </summary>
    private static float[] BuildHistory(float current)
    {
        lock (Gate)
        {
            History.Add(current);
            while (History.Count > 40) History.RemoveAt(0);
            return History.ToArray();
        }
    }

    private static void SampleCpu(out float percent, out float[] cores, out bool ready)
    {
        percent = 0;
        cores = Array.Empty<float>();
        ready = false;

        // One performance record per logical processor. The count is at least one, so the buffer
        // is never empty.
        var count = Math.Max(1, Environment.ProcessorCount);
        var size = Marshal.SizeOf<ProcessorPerformance>();
        var ptr = Marshal.AllocHGlobal(size * count);
        try
        {
            var status = NtQuerySystemInformation(SystemProcessorPerformanceInformation, ptr, size * count, out _);
            // A nonzero NTSTATUS leaves the defaults: no cores, 0% and not ready.
            if (status != 0) return;

            var idle = new long[count];
            var total = new long[count];
            for (var i = 0; i < count; i++)
            {
                var info = Marshal.PtrToStructure<ProcessorPerformance>(ptr + i * size);
                idle[i] = info.IdleTime;
                // Busy time is kernel plus user, and load is 1 − Δidle/Δtotal. So idle rising by
                // 600 while total rises by 1000 gives 0.4.
                total[i] = info.KernelTime + info.UserTime;
            }

            // Load needs two samples. The first call, or one after the processor count changes,
            // only stores baselines and returns 0.25 per core with ready false.
            if (_prevIdle.Length != count)
            {
                _prevIdle = idle;
                _prevTotal = total;
                cores = Enumerable.Repeat(0.25f, count).ToArray();
                return;
            }

            var result = new float[count];
            var sum = 0f;
            for (var i = 0; i < count; i++)
            {
                var dIdle = idle[i] - _prevIdle[i];
                var dTotal = total[i] - _prevTotal[i];
                // A core with no elapsed time reads 0, and clamping keeps each load within 0..1.
                var load = dTotal > 0 ? Math.Clamp(1f - (float)dIdle / dTotal, 0f, 1f) : 0f;
                result[i] = load;
                sum += load;
            }
            _prevIdle = idle;
            _prevTotal = total;

            cores = result;
            // The overall figure is the mean core load; for example, loads of 0.2 and 0.6 give
            // 40%.
            percent = sum / count * 100f;
            ready = true;
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    private static void SampleMemory(out double totalGb, out double usedGb, out double freeGb, out double cacheGb, out double kernelGb)
    {
        totalGb = usedGb = freeGb = cacheGb = kernelGb = 0;

        // GlobalMemoryStatusEx needs Length set to the structure size. If the call fails, every
        // output stays 0.
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        if (!GlobalMemoryStatusEx(ref status)) return;

        totalGb = status.TotalPhys / Gb;
        freeGb = status.AvailPhys / Gb;
        // Used is total minus available, so it includes cache and kernel memory.
        usedGb = Math.Max(0, totalGb - freeGb);

        // These counts are in pages. Cache is capped at used, and kernel at what used leaves after
        // cache, so apps (used − cache − kernel) never goes negative. If the call fails, both stay
        // 0.
        if (GetPerformanceInfo(out var perf, (uint)Marshal.SizeOf<PerformanceInfo>()))
        {
            double pageSize = perf.PageSize.ToInt64();
            var cache = perf.SystemCache.ToInt64() * pageSize / Gb;
            var kernel = (perf.KernelPaged.ToInt64() + perf.KernelNonpaged.ToInt64()) * pageSize / Gb;
            cacheGb = Math.Min(cache, usedGb);
            kernelGb = Math.Min(kernel, Math.Max(0, usedGb - cacheGb));
        }
    }

    /// <summary>
    /// Returns null when nvidia-smi can't start, prints nothing, gives fewer than five fields or
    /// throws. The snapshot then shows no GPU.
    /// </summary>
    private static GpuReading? ReadGpu()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("nvidia-smi")
            {
                Arguments = "--query-gpu=name,utilization.gpu,temperature.gpu,memory.used,memory.total --format=csv,noheader,nounits",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (process == null) return null;
            // Only the first output line is read, so with several GPUs the first one listed is
            // used. The wait for exit is capped at 2 seconds.
            var output = process.StandardOutput.ReadLine();
            process.WaitForExit(2000);
            if (string.IsNullOrWhiteSpace(output)) return null;

            var parts = output.Split(',').Select(p => p.Trim()).ToArray();
            // Fields that don't parse become 0. The invariant culture reads '.' as the decimal
            // point.
            float Parse(int index) => float.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

            if (parts.Length < 5) return null;
            return new GpuReading
            {
                Name = parts[0],
                Percent = Math.Clamp(Parse(1), 0, 100),
                TempC = Parse(2),
                MemUsedGb = Parse(3) / 1024.0,
                MemTotalGb = Parse(4) / 1024.0,
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps fixed, ready drives of at least 0.5 GB, sorted by name and cut to six. A drive that
    /// throws is skipped on its own, and a failure listing drives is logged and returns what was
    /// gathered so far.
    /// </summary>
    private static List<DiskSnapshot> ReadDisks()
    {
        var result = new List<DiskSnapshot>();
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                    var total = drive.TotalSize / Gb;
                    if (total < 0.5) continue;
                    var free = drive.TotalFreeSpace / Gb;
                    var label = "";
                    try { label = drive.VolumeLabel; } catch { }
                    result.Add(new DiskSnapshot
                    {
                        Name = drive.Name.TrimEnd('\\'),
                        Label = label,
                        UsedGb = total - free,
                        TotalGb = total,
                        Percent = (float)((total - free) / total * 100),
                    });
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            Log.Write($"读取磁盘信息失败: {ex.Message}");
        }
        return result.OrderBy(d => d.Name).Take(6).ToList();
    }

    /// <summary>
    /// Reads the first processor's brand string from the registry, trimmed. It returns null on any
    /// error, and Update then names the CPU "CPU".
    /// </summary>
    private static string? ReadCpuName()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            return (key?.GetValue("ProcessorNameString") as string)?.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Mirrors the native MEMORYSTATUSEX layout, so field order and sizes must stay as they are.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    /// <summary>
    /// Mirrors PERFORMANCE_INFORMATION; its pointer-sized fields hold counts, and the memory counts
    /// are in pages.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PerformanceInfo
    {
        public uint Size;
        public IntPtr CommitTotal;
        public IntPtr CommitLimit;
        public IntPtr CommitPeak;
        public IntPtr PhysicalTotal;
        public IntPtr PhysicalAvailable;
        public IntPtr SystemCache;
        public IntPtr KernelTotal;
        public IntPtr KernelPaged;
        public IntPtr KernelNonpaged;
        public IntPtr PageSize;
        public uint HandleCount;
        public uint ProcessCount;
        public uint ThreadCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessorPerformance
    {
        public long IdleTime;
        public long KernelTime;
        public long UserTime;
        public long DpcTime;
        public long InterruptTime;
        public uint InterruptCount;
    }

    private sealed class GpuReading
    {
        public string Name { get; init; } = "";
        public float Percent { get; init; }
        public float TempC { get; init; }
        public double MemUsedGb { get; init; }
        public double MemTotalGb { get; init; }
    }

    /// <summary>
    /// Fixed figures for painters to use before real data exists. Ready is false, and the memory
    /// parts add up: 4.6 + 1.6 + 1.0 = 7.2 used, plus 8.8 free = 16.
    /// </summary>
    public static readonly MonitorSnapshot Demo = new()
    {
        Ready = false,
        CpuPercent = 32,
        CpuCores = Enumerable.Range(0, 12).Select(i => 0.18f + 0.55f * Math.Abs((float)Math.Sin(i * 1.7))).ToArray(),
        CpuHistory = Enumerable.Range(0, 40).Select(i => 22 + 18 * (float)Math.Sin(i * 0.42) + 6 * (float)Math.Cos(i * 1.3)).ToArray(),
        CpuName = "CPU",
        Threads = Environment.ProcessorCount,
        MemTotalGb = 16,
        MemUsedGb = 7.2,
        MemPercent = 45,
        MemAppsGb = 4.6,
        MemKernelGb = 1.6,
        MemCacheGb = 1.0,
        MemFreeGb = 8.8,
        GpuAvailable = true,
        GpuName = "GPU",
        GpuPercent = 28,
        GpuTempC = 58,
        GpuMemUsedGb = 2.4,
        GpuMemTotalGb = 8,
        Disks = new List<DiskSnapshot> { new() { Name = "C:", Label = "系统", UsedGb = 128, TotalGb = 256, Percent = 50 } },
    };
}
