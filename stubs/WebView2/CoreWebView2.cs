// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2 and its settings (Microsoft.Web.WebView2
// package). There is no browser engine here: a navigation raises NavigationStarting and
// SourceChanged, then NavigationCompleted with IsSuccess false; scripts return JSON null and a
// preview capture writes nothing; no page ever posts a message or asks for a permission.
namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2CapturePreviewImageFormat
{
    Png
}

public enum CoreWebView2PermissionKind
{
    UnknownPermission,
    Geolocation
}

public enum CoreWebView2PermissionState
{
    Default,
    Allow,
    Deny
}

public enum CoreWebView2WebErrorStatus
{
    CannotConnect
}

public sealed class CoreWebView2Settings
{
    public string UserAgent { get; set; } = string.Empty;

    public bool AreDevToolsEnabled { get; set; } = true;

    public bool AreDefaultContextMenusEnabled { get; set; } = true;

    public bool IsStatusBarEnabled { get; set; } = true;
}

public sealed class CoreWebView2
{
    private ulong _lastNavigationId;

    internal CoreWebView2()
    {
    }

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;

    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

    public CoreWebView2Settings Settings { get; } = new();

    public string Source { get; private set; } = "about:blank";

    /// <summary>
    /// The events follow on the caller's synchronization context, after Navigate returns, as
    /// with the real engine.
    /// </summary>
    public void Navigate(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
            throw new ArgumentException("A URI is required.", nameof(uri));

        ulong navigationId = ++_lastNavigationId;
        Post(() =>
        {
            NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs(uri, navigationId));
            Source = uri;
            SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
            NavigationCompleted?.Invoke(
                this,
                new CoreWebView2NavigationCompletedEventArgs(navigationId, isSuccess: false, CoreWebView2WebErrorStatus.CannotConnect));
        });
    }

    /// <summary>No page is loaded, so no script receives the message.</summary>
    public void PostWebMessageAsString(string webMessageAsString)
    {
    }

    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        return Task.FromResult("null");
    }

    public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
    {
        if (imageStream is null)
            throw new ArgumentNullException(nameof(imageStream));
        return Task.CompletedTask;
    }

    public void Stop()
    {
    }

    private static void Post(Action action)
    {
        SynchronizationContext? context = SynchronizationContext.Current;
        if (context is null)
            action();
        else
            context.Post(_ => action(), null);
    }
}
