namespace ZenmeRa;

/// <summary>
/// Everything lives under the program's folder: WebLibraryForm maps BaseDir to the page's host, so a
/// file outside it could not be handed to the page.
/// </summary>
internal static class AppPaths
{
    public static string BaseDir { get; } = AppDomain.CurrentDomain.BaseDirectory;

    // Created on first use, because several stores write here without making the folder first.
    public static string DataDir { get; } = Directory.CreateDirectory(Path.Combine(BaseDir, "data")).FullName;
}
