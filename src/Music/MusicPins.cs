namespace ZenmeRa.Music;

internal static class MusicPins
{
    public static bool Contains(string path) => false;
    public static bool Toggle(string path) => false;
    public static void ReplacePath(string oldPath, string newPath) { }
    public static void ReplacePrefix(string oldDir, string newDir) { }
}
