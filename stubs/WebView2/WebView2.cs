// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (the Edge WebView2 browser control of the
// Microsoft.Web.WebView2 package). The Edge engine can't run under Mono, so this control renders
// nothing: it keeps the members the program calls, holds its Source, and hands navigations to the
// stand-in CoreWebView2, which reports each one as failed so the callers take their offline paths.
namespace Microsoft.Web.WebView2.WinForms;

using Microsoft.Web.WebView2.Core;

public class WebView2 : Control
{
    private CoreWebView2? _core;
    private Uri? _source;

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;

    public CoreWebView2? CoreWebView2 => _core;

    public Color DefaultBackgroundColor
    {
        get => BackColor;
        set => BackColor = value;
    }

    /// <summary>
    /// Setting the source starts the core when needed and navigates to it, as the real control
    /// does.
    /// </summary>
    public Uri? Source
    {
        get => _source;
        set
        {
            if (value is null)
                throw new ArgumentNullException(nameof(value));
            EnsureCore().Navigate(value.AbsoluteUri);
        }
    }

    public Task EnsureCoreWebView2Async()
    {
        EnsureCore();
        return Task.CompletedTask;
    }

    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        return _core is null
            ? throw new InvalidOperationException("CoreWebView2 is not initialized.")
            : _core.ExecuteScriptAsync(javaScript);
    }

    public void Stop()
    {
        _core?.Stop();
    }

    private CoreWebView2 EnsureCore()
    {
        if (_core is null)
        {
            _core = new CoreWebView2();
            _core.NavigationStarting += (_, e) => NavigationStarting?.Invoke(this, e);
            _core.SourceChanged += (_, e) =>
            {
                _source = Uri.TryCreate(_core.Source, UriKind.Absolute, out Uri? uri) ? uri : null;
                SourceChanged?.Invoke(this, e);
            };
            _core.NavigationCompleted += (_, e) => NavigationCompleted?.Invoke(this, e);
        }

        return _core;
    }
}
