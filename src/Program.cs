using ZenmeRa.Music;
using ZenmeRa.Playback;
using ZenmeRa.Widgets;

namespace ZenmeRa;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Log.Write("启动");
        MusicAssignments.Load();
        // The scans run off the UI thread and raise Changed/Scanned, which the form turns into state.
        MusicLibrary.Instance.Rescan();
        WallpaperLibrary.Instance.Rescan();
        WidgetService.Instance.Load();
        try
        {
            Application.Run(new WebLibraryForm());
        }
        finally
        {
            WidgetService.Instance.Shutdown();
            WallpaperHost.Instance.Dispose();
            Log.Write("退出");
        }
    }
}
