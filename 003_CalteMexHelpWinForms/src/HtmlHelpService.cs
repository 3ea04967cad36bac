/*
 * Provides F1 context help for a WinForms application through one shared help viewer window.
 * Initialize loads the help repository once and installs a message filter. When the user presses
 * F1 with no modifier keys, that filter calls ShowContextForActiveWindow. Context ids are resolved
 * in this order: explicit ids set on the focused control or one of its parents, then the last
 * control marked active on the same form, then repository mappings keyed by form and control type
 * names, then the form's own mapping, and finally 1000. The Show methods and GetContextId run
 * Initialize with default arguments if it has not run yet.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CalteMex.Help.Core;

namespace CalteMex.Help.WinForms;

public static class HtmlHelpService
{
    private static readonly object SyncRoot = new();
    /// <summary>
    /// The table keys do not keep controls alive, so an entry disappears once its control is
    /// garbage collected, even if ClearContext is never called.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, ContextHolder> ExplicitContexts = new();
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;
    /// <summary>
    /// Returned when no rule matches or when the repository failed to load.
    /// </summary>
    private const int DefaultContextId = 1000;
    private static HelpRepository? _repository;
    private static HelpViewerForm? _viewer;
    private static IMessageFilter? _messageFilter;
    /// <summary>
    /// Kept so that each later Show call can put the load failure's message in its warning box.
    /// </summary>
    private static Exception? _initializationError;
    private static bool _initialized;
    /// <summary>
    /// Held weakly so that a remembered control can still be collected; it is set by
    /// MarkContextActive.
    /// </summary>
    private static WeakReference<Control>? _lastContextControl;
    private static string? _userStateRoot;

    [DllImport("user32.dll")]
    private static extern IntPtr GetFocus();

    public static void Initialize(string? contentRoot = null, string? userStateRoot = null, string? cacheRoot = null)
    {
        lock (SyncRoot)
        {
            // A second call returns here and ignores any new arguments, so the first caller's
            // roots stay in effect.
            if (_initialized) return;
            BrowserFeatureControl.ConfigureForCurrentProcess();
            _userStateRoot = string.IsNullOrWhiteSpace(userStateRoot)
                ? null
                : Path.GetFullPath(userStateRoot);

            // A load failure does not stop initialization. The filter is still installed and
            // _initialized is still set, so the load is never retried and every Show call reports
            // the stored error.
            try
            {
                _repository = HelpRepository.Load(contentRoot, rebuildIndexWhenStale: true, cacheRoot: cacheRoot);
            }
            catch (Exception exception)
            {
                _initializationError = exception;
            }

            _messageFilter = new ContextHelpMessageFilter();
            Application.AddMessageFilter(_messageFilter);
            _initialized = true;
        }
    }

    public static bool ShowHome(IWin32Window? owner = null)
    {
        var repository = EnsureRepository(owner);
        return repository is not null && ShowTopic(owner, repository.Package.DefaultTopic);
    }

    public static bool ShowContext(IWin32Window? owner, int contextId)
    {
        var repository = EnsureRepository(owner);
        if (repository is null) return false;

        var topic = repository.FindContext(contextId);
        // A context id with no matching topic falls back to the package's default topic instead of
        // failing.
        return ShowTopic(owner, topic?.FileName ?? repository.Package.DefaultTopic);
    }

    public static bool ShowTopic(IWin32Window? owner, string topicFile)
    {
        var repository = EnsureRepository(owner);
        if (repository is null) return false;

        try
        {
            var viewer = EnsureViewer(repository);
            ShowViewer(viewer, owner);
            viewer.OpenTopic(topicFile);
            return true;
        }
        catch (Exception exception)
        {
            ShowError(owner, "CalteMex Help could not open the requested topic.", exception);
            return false;
        }
    }

    public static bool ShowSearch(IWin32Window? owner, string query)
    {
        var repository = EnsureRepository(owner);
        if (repository is null) return false;

        try
        {
            var viewer = EnsureViewer(repository);
            ShowViewer(viewer, owner);
            viewer.Search(query);
            return true;
        }
        catch (Exception exception)
        {
            ShowError(owner, "CalteMex Help search could not be opened.", exception);
            return false;
        }
    }

    public static bool ShowContextForActiveWindow()
    {
        var form = Form.ActiveForm;
        if (form is null)
        {
            return ShowHome();
        }

        // For an MDI container, the focused control and form type name are taken from the active
        // child form.
        if (form.IsMdiContainer && form.ActiveMdiChild is not null)
        {
            form = form.ActiveMdiChild;
        }

        var focused = FindFocusedControl(form);
        var contextId = ResolveContextId(form, focused);
        return ShowContext(form, contextId);
    }

    public static int GetContextId(Form form, Control? focused = null)
    {
        ArgumentNullException.ThrowIfNull(form);
        // Initialize runs here so that the repository mappings are available; without them
        // resolution returns 1000.
        if (!_initialized) Initialize();

        return ResolveContextId(form, focused);
    }


    public static void SetContext(Control control, int contextId)
    {
        ArgumentNullException.ThrowIfNull(control);
        if (contextId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(contextId));
        }

        // Setting a context again on the same control only updates the id, so its event handlers
        // are not subscribed twice.
        if (ExplicitContexts.TryGetValue(control, out var existing))
        {
            existing.ContextId = contextId;
            return;
        }

        ExplicitContexts.Add(control, new ContextHolder(control, contextId));
    }

    public static void MarkContextActive(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        _lastContextControl = new WeakReference<Control>(control);
    }

    public static void ClearContext(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        // The event handlers are unsubscribed before the entry is removed; a control that has no
        // entry is a no-op.
        if (ExplicitContexts.TryGetValue(control, out var holder))
        {
            holder.Detach();
        }

        ExplicitContexts.Remove(control);
    }

    private static HelpRepository? EnsureRepository(IWin32Window? owner = null)
    {
        if (!_initialized) Initialize();
        if (_repository is not null) return _repository;

        ShowError(owner, "CalteMex Help content is unavailable. Rebuild or republish the application and confirm that the complete HelpContent folder is copied beside CalteMex.exe.", _initializationError);
        return null;
    }

    private static HelpViewerForm EnsureViewer(HelpRepository repository)
    {
        if (_viewer is null || _viewer.IsDisposed)
        {
            _viewer = new HelpViewerForm(repository, _userStateRoot);
        }

        return _viewer;
    }

    private static void ShowViewer(HelpViewerForm viewer, IWin32Window? owner)
    {
        if (!viewer.Visible)
        {
            // The handle check keeps the viewer from being shown with itself as its owner.
            if (owner is not null && owner.Handle != viewer.Handle) viewer.Show(owner);
            else viewer.Show();
        }

        if (viewer.WindowState == FormWindowState.Minimized) viewer.WindowState = FormWindowState.Normal;
        viewer.BringToFront();
        viewer.Activate();
    }

    private static int ResolveContextId(Form form, Control? focused)
    {
        if (TryResolveExplicitContext(focused, out var explicitContextId))
        {
            return explicitContextId;
        }

        // A remembered control is used only if it is still alive, not disposed, and on the same
        // form, and it or one of its parents has an explicit id.
        if (_lastContextControl is not null
            && _lastContextControl.TryGetTarget(out var rememberedControl)
            && !rememberedControl.IsDisposed
            && BelongsToForm(rememberedControl, form)
            && TryResolveExplicitContext(rememberedControl, out explicitContextId))
        {
            return explicitContextId;
        }

        var repository = _repository;
        if (repository is null) return DefaultContextId;

        var formName = form.GetType().Name;
        // Example: a TextBox inside a GroupBox on MainForm tries "MainForm/TextBox", then
        // "MainForm/GroupBox", then "MainForm/MainForm". Then it tries Forms["MainForm"], and
        // finally 1000.
        for (var current = focused; current is not null; current = current.Parent)
        {
            var controlKey = $"{formName}/{current.GetType().Name}";
            if (repository.UiContexts.Controls.TryGetValue(controlKey, out var contextId))
            {
                return contextId;
            }
        }

        return repository.UiContexts.Forms.TryGetValue(formName, out var fallbackId)
            ? fallbackId
            : DefaultContextId;
    }

    private static bool TryResolveExplicitContext(Control? control, out int contextId)
    {
        // The nearest ancestor that has an explicit id wins over ids set further up the parent
        // chain.
        for (var current = control; current is not null; current = current.Parent)
        {
            if (ExplicitContexts.TryGetValue(current, out var holder))
            {
                contextId = holder.ContextId;
                return true;
            }
        }

        contextId = 0;
        return false;
    }

    private static Control? FindFocusedControl(Control root)
    {
        if (OperatingSystem.IsWindows())
        {
            // The native focus handle may belong to a child window inside a control, so
            // FromChildHandle maps it back to the owning control. It is used only if it belongs to
            // the target form.
            var handle = GetFocus();
            if (handle != IntPtr.Zero)
            {
                var nativeControl = Control.FromHandle(handle) ?? Control.FromChildHandle(handle);
                if (nativeControl is not null
                    && BelongsToForm(nativeControl, root.FindForm() ?? root as Form))
                {
                    return nativeControl;
                }
            }
        }

        // Otherwise the ActiveControl chain is followed through nested containers down to the
        // innermost active control, or the root itself if it has none.
        var candidate = root;
        while (candidate is ContainerControl { ActiveControl: { } active })
        {
            candidate = active;
        }

        return candidate;
    }

    private static bool BelongsToForm(Control control, Form? form)
    {
        if (form is null) return false;
        for (var current = control; current is not null; current = current.Parent)
        {
            if (ReferenceEquals(current, form)) return true;
        }

        return ReferenceEquals(control.FindForm(), form);
    }

    private static void ShowError(IWin32Window? owner, string message, Exception? exception)
    {
        // When an exception is given, its message is appended after a blank line.
        var detail = exception is null ? string.Empty : Environment.NewLine + Environment.NewLine + exception.Message;
        MessageBox.Show(owner, message + detail, "CalteMex Help", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Watches a control that has an explicit context. Entering or clicking it makes it the
    /// remembered control, so help can still resolve its id after focus has moved elsewhere on the
    /// form.
    /// </summary>
    private sealed class ContextHolder
    {
        private readonly Control _control;
        private bool _attached;

        public ContextHolder(Control control, int contextId)
        {
            _control = control;
            ContextId = contextId;
            Attach();
        }

        public int ContextId { get; set; }

        private void Attach()
        {
            // The _attached flag makes Attach and Detach safe to call repeatedly, for example
            // Detach from both ClearContext and Disposed.
            if (_attached) return;
            _control.Enter += Control_Activated;
            _control.MouseDown += Control_MouseDown;
            _control.Disposed += Control_Disposed;
            _attached = true;
        }

        private void Control_Activated(object? sender, EventArgs e)
        {
            MarkContextActive(_control);
        }

        private void Control_MouseDown(object? sender, MouseEventArgs e)
        {
            MarkContextActive(_control);
        }

        private void Control_Disposed(object? sender, EventArgs e)
        {
            // Unsubscribing on dispose releases the holder's handlers; the table entry itself is
            // removed only when the control is collected.
            Detach();
        }

        public void Detach()
        {
            if (!_attached) return;
            _control.Enter -= Control_Activated;
            _control.MouseDown -= Control_MouseDown;
            _control.Disposed -= Control_Disposed;
            _attached = false;
        }
    }

    private sealed class ContextHelpMessageFilter : IMessageFilter
    {
        public bool PreFilterMessage(ref Message m)
        {
            // Both key-down message kinds are checked. If any modifier such as Shift, Ctrl or Alt
            // is held, the message passes through untouched.
            var isKeyDown = m.Msg is WmKeyDown or WmSysKeyDown;
            if (!isKeyDown || m.WParam.ToInt32() != (int)Keys.F1)
            {
                return false;
            }

            if (Control.ModifierKeys != Keys.None)
            {
                return false;
            }

            ShowContextForActiveWindow();
            // Returning true consumes the key, so the focused control never receives this F1
            // press.
            return true;
        }
    }
}
