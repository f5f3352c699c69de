// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2, built where the WebView2 runtime is not
// (anything but Windows). It renders nothing: the page's side of the conversation is the process's
// standard input (one message a line) and standard output (one posted message a line).
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public CoreWebView2? CoreWebView2 { get; private set; }

    public Color DefaultBackgroundColor { get; set; } = Color.White;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        // The handle is needed to hand stdin lines and navigation results over to the UI thread.
        if (!IsHandleCreated) CreateHandle();
        CoreWebView2 ??= new CoreWebView2(this);
        return Task.CompletedTask;
    }
}
