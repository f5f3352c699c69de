// Stand-in for Microsoft.Web.WebView2.Core, built where the WebView2 runtime is not (anything but
// Windows). Messages the page would post come from standard input, one JSON text a line; messages
// posted to the page go to standard output, one a line. Navigation only resolves the address to a
// file through the virtual host mappings.
using System.Threading;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

public class CoreWebView2EnvironmentOptions
{
    public string? AdditionalBrowserArguments { get; set; }
}

public class CoreWebView2Environment
{
    public string? UserDataFolder { get; private set; }

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
        string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null) =>
        Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
}

public class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool IsPinchZoomEnabled { get; set; } = true;
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    public CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;
    public string WebMessageAsJson { get; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    public CoreWebView2NavigationCompletedEventArgs(bool success) => IsSuccess = success;
    public bool IsSuccess { get; }
}

public class CoreWebView2
{
    readonly Control _owner;
    readonly Dictionary<string, string> _hosts = new(StringComparer.OrdinalIgnoreCase);

    internal CoreWebView2(Control owner)
    {
        _owner = owner;
        var reader = new Thread(ReadInput) { IsBackground = true, Name = "webview2-stdin" };
        reader.Start();
    }

    public CoreWebView2Settings Settings { get; } = new();

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath,
        CoreWebView2HostResourceAccessKind accessKind) => _hosts[hostName] = folderPath;

    public void Navigate(string uri)
    {
        bool found = false;
        if (Uri.TryCreate(uri, UriKind.Absolute, out Uri? address) && _hosts.TryGetValue(address.Host, out string? folder))
            found = File.Exists(Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath.TrimStart('/'))));
        // A real navigation completes later, from the message loop, never inside Navigate.
        _owner.BeginInvoke(new Action(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(found))));
    }

    public void PostWebMessageAsJson(string json)
    {
        Console.Out.WriteLine(json);
        Console.Out.Flush();
    }

    void ReadInput()
    {
        TextReader input = Console.In;
        string? line;
        while ((line = input.ReadLine()) != null)
        {
            string message = line;
            try { _owner.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message)))); }
            catch (InvalidOperationException) { return; } // the window is gone
        }
    }
}
