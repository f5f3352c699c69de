namespace ZenmeRa;

/// <summary>
/// Appends time-stamped lines to data/zenmera.log. Never standard output: the WebView2 stand-in
/// speaks to its caller there.
/// </summary>
internal static class Log
{
    static readonly object Gate = new();

    public static string FilePath => Path.Combine(AppPaths.DataDir, "zenmera.log");

    public static void Write(string message)
    {
        lock (Gate)
        {
            // A log that cannot be written must not take the program down with it.
            try { File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}"); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
