namespace ZenmeRa.Storage;

internal static class ShellThumbnail
{
    public static bool Save(string sourcePath, string targetJpg, int width, int height, bool allowIcon) => false;
}
