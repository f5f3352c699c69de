/* Stands in for the Win32 system queries SystemMonitor imports (ntdll NtQuerySystemInformation,
   kernel32 GlobalMemoryStatusEx, psapi GetPerformanceInfo) on Linux, answered from /proc.
   Built into libzenmera_win32.so by src/ZenmeRa.csproj; App.config's dllmap points the imports here. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

typedef struct { int64_t idle, kernel, user, dpc, interrupt; uint32_t interrupts; } CpuTimes;
typedef struct { uint32_t length, load; uint64_t totalPhys, availPhys, totalPage, availPage, totalVirtual, availVirtual, availExtended; } MemStatus;
typedef struct { uint32_t size; size_t commitTotal, commitLimit, commitPeak, physTotal, physAvail, cache, kernelTotal, kernelPaged, kernelNonpaged, pageSize; uint32_t handles, processes, threads; } PerfInfo;

/* SystemProcessorPerformanceInformation (class 8): one record per cpuN line of /proc/stat, in
   100-ns units. Idle is idle + iowait; kernel is system + irq + softirq and, as on Windows, idle too;
   user is user + nice (guest time is already inside user). Records are written only as far as the
   buffer holds, so a caller that sees fewer cores than /proc/stat lists still gets its share. */
int32_t NtQuerySystemInformation(int32_t cls, void *info, int32_t length, int32_t *returned)
{
    if (returned) *returned = 0;
    if (cls != 8) return (int32_t)0xC0000003; /* STATUS_INVALID_INFO_CLASS */
    if (length < (int32_t)sizeof(CpuTimes)) return (int32_t)0xC0000004; /* STATUS_INFO_LENGTH_MISMATCH */
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return (int32_t)0xC0000001; /* STATUS_UNSUCCESSFUL */
    int64_t tick = 10000000 / sysconf(_SC_CLK_TCK);
    unsigned long long v[7];
    unsigned n = 0, cpu;
    char line[512];
    CpuTimes *out = info;
    while (fgets(line, sizeof line, f) && (n + 1) * sizeof(CpuTimes) <= (size_t)length)
    {
        /* The first line, "cpu  …", is the machine's total: %u would skip its blanks and read it as a
           core, so only lines with a digit right after "cpu" are cores. */
        if (line[3] < '0' || line[3] > '9' || sscanf(line, "cpu%u %llu %llu %llu %llu %llu %llu %llu", &cpu, &v[0], &v[1], &v[2], &v[3], &v[4], &v[5], &v[6]) != 8) continue;
        memset(&out[n], 0, sizeof *out);
        out[n].idle = (int64_t)(v[3] + v[4]) * tick;
        out[n].kernel = (int64_t)(v[2] + v[5] + v[6]) * tick + out[n].idle;
        out[n].user = (int64_t)(v[0] + v[1]) * tick;
        out[n].interrupt = (int64_t)(v[5] + v[6]) * tick;
        n++;
    }
    fclose(f);
    if (returned) *returned = (int32_t)(n * sizeof(CpuTimes));
    return n ? 0 : (int32_t)0xC0000001;
}

/* /proc/meminfo, read whole; a field's value in bytes (0 when the kernel has no such line). */
static char mem[8192];
static int read_meminfo(void)
{
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    mem[0] = '\n';
    size_t n = fread(mem + 1, 1, sizeof mem - 2, f);
    mem[n + 1] = 0;
    fclose(f);
    return n > 0;
}
static uint64_t field(const char *key)
{
    char pattern[64];
    unsigned long long kb = 0;
    snprintf(pattern, sizeof pattern, "\n%s:", key);
    const char *at = strstr(mem, pattern);
    if (at) sscanf(at + strlen(pattern), "%llu", &kb);
    return kb * 1024;
}

/* Physical memory is MemTotal and MemAvailable (what can be had without swapping, as Windows
   counts its standby list free); the page file is RAM plus swap. The process's virtual address
   space is not asked for by the program and stays 0. */
int32_t GlobalMemoryStatusEx(MemStatus *s)
{
    if (!s || s->length != sizeof *s || !read_meminfo()) return 0;
    memset(&s->load, 0, sizeof *s - sizeof s->length);
    s->totalPhys = field("MemTotal");
    s->availPhys = field("MemAvailable");
    s->totalPage = s->totalPhys + field("SwapTotal");
    s->availPage = s->availPhys + field("SwapFree");
    if (s->totalPhys) s->load = (uint32_t)(100 - s->availPhys * 100 / s->totalPhys);
    return 1;
}

/* In pages: the system cache is the page cache (Buffers + Cached); the paged pool is kernel memory
   the kernel can give back (KReclaimable: reclaimable slab and the like); the non-paged pool is what
   it cannot (SUnreclaim, kernel stacks, page tables). Commit is Committed_AS against RAM plus swap.
   Handle, process and thread counts are not asked for by the program and stay 0. */
int32_t GetPerformanceInfo(PerfInfo *p, uint32_t size)
{
    if (!p || size < sizeof *p || !read_meminfo()) return 0;
    size_t page = (size_t)sysconf(_SC_PAGESIZE);
    memset(p, 0, sizeof *p);
    p->size = sizeof *p;
    p->pageSize = page;
    p->physTotal = field("MemTotal") / page;
    p->physAvail = field("MemAvailable") / page;
    p->cache = (field("Buffers") + field("Cached")) / page;
    p->kernelPaged = field("KReclaimable") / page;
    p->kernelNonpaged = (field("SUnreclaim") + field("KernelStack") + field("PageTables")) / page;
    p->kernelTotal = p->kernelPaged + p->kernelNonpaged;
    p->commitTotal = p->commitPeak = field("Committed_AS") / page;
    p->commitLimit = p->physTotal + field("SwapTotal") / page;
    return 1;
}
