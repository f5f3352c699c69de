/*
 * Finds or makes a cached cover-art thumbnail for an audio file path. Get first checks the
 * in-memory cache, then a disk file whose name comes from the path, size and last-write time. If
 * neither exists, it starts one background Generate per path and returns null. Generate asks
 * ShellThumbnail for a 320x320 image, records the result (null on failure) and raises Ready so
 * callers can call Get again.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace ZenmeRa.Music;

internal static class MusicArtwork
{
    static readonly ConcurrentDictionary<string, string?> Cache = new(StringComparer.OrdinalIgnoreCase);
    static readonly ConcurrentDictionary<string, bool> Pending = new(StringComparer.OrdinalIgnoreCase);
    public static event Action? Ready;

    static string Dir => Path.Combine(AppPaths.DataDir, "artwork");

    public static string? Get(string path)
    {
        if (!File.Exists(path)) return null;
        // A cached null means an earlier attempt failed, and is returned without retrying.
        if (Cache.TryGetValue(path, out var cached)) return cached;

        var target = TargetPath(path);
        if (File.Exists(target))
        {
            Cache[path] = target;
            return target;
        }

        // TryAdd lets only the first caller for a path start a task; Generate removes the entry in
        // its finally.
        if (Pending.TryAdd(path, true))
        {
            _ = Task.Run(() => Generate(path, target));
        }
        return null;
    }

    static void Generate(string path, string target)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            if (ZenmeRa.Storage.ShellThumbnail.Save(path, target, 320, 320, false))
            {
                Cache[path] = target;
                Ready?.Invoke();
            }
            else
            {
                Cache[path] = null;
            }
        }
        catch (Exception ex)
        {
            Log.Write("读取专辑封面失败: " + ex.Message);
            Cache[path] = null;
        }
        finally
        {
            Pending.TryRemove(path, out _);
        }
    }

    static string TargetPath(string path)
    {
        var info = new FileInfo(path);
        // Size and write time are part of the hash, so an edited file gets a new target name.
        var raw = path + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
        var bytes = SHA1.HashData(Encoding.UTF8.GetBytes(raw));
        return Path.Combine(Dir, Convert.ToHexString(bytes)[..12] + ".jpg");
    }
}
