// Stand-in for the Microsoft.Web.WebView2.Core CoreWebView2*EventArgs classes (Microsoft.Web.WebView2
// package), with only the members the program reads or sets.
namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId)
    {
        Uri = uri;
        NavigationId = navigationId;
    }

    public string Uri { get; }

    public ulong NavigationId { get; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(ulong navigationId, bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
    {
        NavigationId = navigationId;
        IsSuccess = isSuccess;
        WebErrorStatus = webErrorStatus;
    }

    public ulong NavigationId { get; }

    public bool IsSuccess { get; }

    public CoreWebView2WebErrorStatus WebErrorStatus { get; }
}

public sealed class CoreWebView2SourceChangedEventArgs : EventArgs
{
    internal CoreWebView2SourceChangedEventArgs()
    {
    }
}

public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    private readonly string? _message;

    internal CoreWebView2WebMessageReceivedEventArgs(string? message)
    {
        _message = message;
    }

    public string? TryGetWebMessageAsString() => _message;
}

public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    internal CoreWebView2PermissionRequestedEventArgs(CoreWebView2PermissionKind permissionKind)
    {
        PermissionKind = permissionKind;
    }

    public CoreWebView2PermissionKind PermissionKind { get; }

    public CoreWebView2PermissionState State { get; set; }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri)
    {
        Uri = uri;
    }

    public string Uri { get; }

    public bool Handled { get; set; }
}
