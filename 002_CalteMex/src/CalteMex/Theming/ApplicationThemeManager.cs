/*
 * Applies the selected application theme to WinForms windows and keeps it applied as controls
 * appear. It holds the current appearance settings and SelectedTheme, and picks
 * RegularWindowsThemer or a profile-based ThemeApplier from them. Register walks a control tree
 * and hooks change events once per control through weak tables, so later additions get themed
 * automatically. Its walk reaches children, context menus, tool strip items, drop-downs and hosted
 * controls. SelectAppearance clears the old theme's leftovers from every open form, reapplies the
 * new theme and then raises SelectedThemeChanged. Start hooks Application.Idle to catch forms that
 * were never registered.
 */
using System.Runtime.CompilerServices;
using App.Dialogs;
using ControlTheming;
using FreePreview;

namespace CalteMex.Theming;

public static class ApplicationThemeManager
{
    /// <summary>
    /// A control whose string Tag contains this marker gets its events hooked but is otherwise left
    /// alone, and its existing children are not visited.
    /// </summary>
    private const string SkipThemeTag = "CalteMex.Theme.Skip";
    /// <summary>
    /// A control whose string Tag contains this marker is coloured as a header by
    /// ApplyTitleSurface.
    /// </summary>
    private const string TitleSurfaceTag = "CalteMex.Theme.TitleSurface";

    private static readonly IThemeApplicable RegularWindowsImplementation = new RegularWindowsThemer();
    /// <summary>
    /// The delegates read SelectedTheme and resolve the profile at call time, so this single
    /// instance follows later selections.
    /// </summary>
    private static readonly IThemeApplicable ProfileThemeImplementation = new ThemeApplier(
        () => SelectedTheme,
        ResolveCurrentProfile);

    /// <summary>
    /// ConditionalWeakTable holds keys weakly, so collected controls drop out. The table also
    /// ensures event handlers are attached to a control only once.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, RegistrationToken> RegisteredControls = new();
    private static readonly ConditionalWeakTable<ToolStrip, RegistrationToken> RegisteredToolStrips = new();
    /// <summary>
    /// Controls listed here skip the main theming and title surface step, but still get the tool
    /// strip panel, input border and panel border steps.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, RegistrationToken> PreservedAppearanceControls = new();
    private static ApplicationAppearanceSettings _appearance = new();
    private static bool _started;
    /// <summary>
    /// Stops a nested Idle callback from starting a second pass while one is running.
    /// </summary>
    private static bool _processingIdle;

    public static event EventHandler<ApplicationThemeChangedEventArgs>? SelectedThemeChanged;

    public static CalteMexTheme SelectedTheme { get; private set; } = CalteMexTheme.RegularWindows;

    public static string SelectedCustomThemeId => _appearance.SelectedCustomThemeId ?? string.Empty;

    /// <summary>
    /// Calling Start twice does not attach the Idle handler twice.
    /// </summary>
    public static void Start()
    {
        if (_started)
        {
            return;
        }

        _started = true;
        Application.Idle += HandleApplicationIdle;
    }

    public static void Stop()
    {
        if (!_started)
        {
            return;
        }

        Application.Idle -= HandleApplicationIdle;
        _started = false;
    }

    private static void HandleApplicationIdle(object? sender, EventArgs e)
    {
        if (_processingIdle)
        {
            return;
        }

        try
        {
            _processingIdle = true;
            // The ToArray snapshot avoids enumerating OpenForms while theming work runs. Forms
            // already in RegisteredControls are skipped, so Idle gives each form at most one pass.
            foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
            {
                if (!RegisteredControls.TryGetValue(form, out _))
                {
                    ApplyToForm(form);
                }
            }
        }
        finally
        {
            _processingIdle = false;
        }
    }

    public static void Initialize(CalteMexTheme theme)
    {
        Initialize(new ApplicationAppearanceSettings { Theme = theme });
    }

    /// <summary>
    /// Only stores the settings; it neither touches open forms nor raises SelectedThemeChanged. A
    /// null argument becomes default settings.
    /// </summary>
    public static void Initialize(ApplicationAppearanceSettings appearance)
    {
        _appearance = appearance ?? new ApplicationAppearanceSettings();
        _appearance.Theme = CalteMexThemeCatalog.Normalize(_appearance.Theme);
        _appearance.Normalize();
        SelectedTheme = _appearance.Theme;
    }

    public static void SelectAppearance(ApplicationAppearanceSettings appearance)
    {
        ArgumentNullException.ThrowIfNull(appearance);

        // Captured before overwriting so the change check below can compare against them.
        var previousTheme = SelectedTheme;
        var previousCustomThemeId = SelectedCustomThemeId;
        _appearance = appearance;
        _appearance.Theme = CalteMexThemeCatalog.Normalize(_appearance.Theme);
        _appearance.Normalize();
        SelectedTheme = _appearance.Theme;
        // Clears images, rounding, fonts, borders and tab and MDI theming left by the old theme
        // before the new one is applied, so nothing from the old theme survives a switch.
        InvalidateRenderers();
        ApplyToOpenForms();
        CalteMex.UI.UserControlTitleBarStyleManager.ReapplyCurrentTheme();

        // The custom id is compared ignoring case. Switching between two custom themes raises the
        // event even though SelectedTheme stays Custom. The sender is null because the class is
        // static.
        if (previousTheme != SelectedTheme || !string.Equals(previousCustomThemeId, SelectedCustomThemeId, StringComparison.OrdinalIgnoreCase))
        {
            SelectedThemeChanged?.Invoke(null, new ApplicationThemeChangedEventArgs(previousTheme, SelectedTheme));
        }
    }

    /// <summary>
    /// Changes the current settings object in place. SelectedTheme is only updated inside
    /// SelectAppearance, so the previous theme is still captured correctly.
    /// </summary>
    public static void SelectTheme(CalteMexTheme theme)
    {
        _appearance.Theme = CalteMexThemeCatalog.Normalize(theme);
        _appearance.Normalize();
        SelectAppearance(_appearance);
    }

    public static ThemeProfile GetActiveThemeProfile()
    {
        return ResolveCurrentProfile().Clone(false);
    }

    /// <summary>
    /// RegularWindows has no palette, so the method reports false with a null palette.
    /// </summary>
    internal static bool TryGetActivePalette(out ThemePalette? palette)
    {
        if (SelectedTheme == CalteMexTheme.RegularWindows)
        {
            palette = null;
            return false;
        }

        palette = ThemePalette.FromProfile(ResolveCurrentProfile());
        return true;
    }

    public static void Register(Form form)
    {
        ArgumentNullException.ThrowIfNull(form);
        Register((Control)form);
    }

    public static void PreserveCustomAppearance(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        if (!PreservedAppearanceControls.TryGetValue(control, out _))
        {
            PreservedAppearanceControls.Add(control, new RegistrationToken());
        }
    }

    /// <summary>
    /// Runs the full Register pass on the control and its subtree each time; only the event hookup
    /// is one-time.
    /// </summary>
    public static void RefreshControl(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        Register(control);
    }

    /// <summary>
    /// If reading OpenForms throws, the method returns without theming anything.
    /// </summary>
    public static void ApplyToOpenForms()
    {
        Form[] forms;
        try
        {
            forms = Application.OpenForms.Cast<Form>().ToArray();
        }
        catch
        {
            return;
        }

        foreach (var form in forms)
        {
            ApplyToForm(form);
        }
    }

    private static void ApplyToForm(Form form)
    {
        if (form.IsDisposed || form.Disposing)
        {
            return;
        }

        // For a form owned by another thread, the work is posted with BeginInvoke. The state is
        // checked again inside because the form may close before the delegate runs.
        if (form.InvokeRequired)
        {
            try
            {
                form.BeginInvoke(new Action(() =>
                {
                    if (form.IsDisposed || form.Disposing)
                    {
                        return;
                    }

                    Register(form);
                    form.Invalidate(true);
                    form.Update();
                }));
            }
            catch (InvalidOperationException)
            {
                // The form closed while the request was being marshalled.
            }

            return;
        }

        Register(form);
        // Invalidate(true) repaints child controls too, and Update paints immediately instead of
        // waiting.
        form.Invalidate(true);
        form.Update();
    }

    private static void Register(Control control)
    {
        if (control.IsDisposed)
        {
            return;
        }

        // Events are hooked before the skip check, so a control added later under a skipped parent
        // is still themed through HandleControlAdded.
        RegisterControl(control);

        if (ShouldSkip(control))
        {
            return;
        }

        // Despite its name, windowsTheme is true for every theme except RegularWindows.
        var windowsTheme = SelectedTheme != CalteMexTheme.RegularWindows;
        var palette = ThemePalette.FromProfile(ResolveCurrentProfile());
        // Rounding is removed whenever the palette disables it, whichever theme is selected.
        if (!palette.UseRoundedCorners)
        {
            RoundedButtonStyler.RemoveRounding(control);
        }
        if (!windowsTheme)
        {
            ThemeImages.RemoveThemeImage(control);

            if (control is TabControl tabControl)
            {
                TabControlThemer.Detach(tabControl);
            }
        }

        if (!PreservedAppearanceControls.TryGetValue(control, out _))
        {
            CurrentImplementation.ApplyTheme(control);
            ApplyTitleSurface(control);
        }
        ApplyToolStripPanelSurface(control);
        ApplyTextInputPresentation(control, windowsTheme, palette);
        ApplyControlPanelBorderPresentation(control, windowsTheme, palette);
        ApplyContextMenu(control.ContextMenuStrip);

        // Children are visited after their parent has been styled.
        foreach (Control child in control.Controls)
        {
            Register(child);
        }

        // ToolStrip items are not part of Controls, so they are themed through ApplyToolStrip.
        if (control is ToolStrip toolStrip)
        {
            ApplyToolStrip(toolStrip);
        }
    }

    private static void RegisterControl(Control control)
    {
        if (RegisteredControls.TryGetValue(control, out _))
        {
            return;
        }

        RegisteredControls.Add(control, new RegistrationToken());
        control.ControlAdded += HandleControlAdded;
        control.EnabledChanged += HandleControlEnabledChanged;

        if (control is Form form)
        {
            form.Shown += HandleFormShown;
            form.SystemColorsChanged += HandleFormSystemColorsChanged;
        }
    }

    private static void HandleControlAdded(object? sender, ControlEventArgs e)
    {
        if (e.Control is null)
        {
            return;
        }

        Register(e.Control);
    }

    /// <summary>
    /// Restyles only this control: no recursion, no context menu and no rounding removal.
    /// </summary>
    private static void HandleControlEnabledChanged(object? sender, EventArgs e)
    {
        if (sender is not Control control || control.IsDisposed)
        {
            return;
        }

        if (ShouldSkip(control) || PreservedAppearanceControls.TryGetValue(control, out _))
        {
            return;
        }

        CurrentImplementation.ApplyTheme(control);
        ApplyTitleSurface(control);

        var windowsTheme = SelectedTheme != CalteMexTheme.RegularWindows;
        var palette = ThemePalette.FromProfile(ResolveCurrentProfile());
        ApplyToolStripPanelSurface(control);
        ApplyTextInputPresentation(control, windowsTheme, palette);
        ApplyControlPanelBorderPresentation(control, windowsTheme, palette);
    }

    /// <summary>
    /// Shown and system colour changes both trigger a full pass over the form.
    /// </summary>
    private static void HandleFormShown(object? sender, EventArgs e)
    {
        if (sender is Form form)
        {
            ApplyToForm(form);
        }
    }

    private static void HandleFormSystemColorsChanged(object? sender, EventArgs e)
    {
        if (sender is Form form)
        {
            ApplyToForm(form);
        }
    }

    private static void ApplyContextMenu(ContextMenuStrip? menu)
    {
        if (menu is not null)
        {
            ApplyToolStrip(menu);
        }
    }

    private static void ApplyToolStrip(ToolStrip toolStrip)
    {
        if (toolStrip.IsDisposed)
        {
            return;
        }

        // ItemAdded is hooked once per strip, so items added later are themed as they arrive.
        if (!RegisteredToolStrips.TryGetValue(toolStrip, out _))
        {
            RegisteredToolStrips.Add(toolStrip, new RegistrationToken());
            toolStrip.ItemAdded += HandleToolStripItemAdded;
        }

        CurrentImplementation.ApplyTheme(toolStrip);

        foreach (ToolStripItem item in toolStrip.Items)
        {
            ApplyToolStripItem(item);
        }
    }

    private static void HandleToolStripItemAdded(object? sender, ToolStripItemEventArgs e)
    {
        if (e.Item is not null)
        {
            ApplyToolStripItem(e.Item);
        }
    }

    /// <summary>
    /// Hosted controls go through Register, and drop-downs recurse through ApplyToolStrip, so
    /// nested menus are covered at any depth.
    /// </summary>
    private static void ApplyToolStripItem(ToolStripItem item)
    {
        CurrentImplementation.ApplyTheme(item);

        if (item is ToolStripControlHost hostItem)
        {
            Register(hostItem.Control);
        }

        if (item is ToolStripDropDownItem dropDownItem)
        {
            ApplyToolStrip(dropDownItem.DropDown);
        }
    }

    /// <summary>
    /// With RegularWindows the custom input border is removed; otherwise it takes the palette's
    /// InputBorder colour and ShowInputBorders flag.
    /// </summary>
    private static void ApplyTextInputPresentation(Control control, bool windowsTheme, ThemePalette palette)
    {
        if (!InputBorderStyleManager.IsHandledControl(control))
        {
            return;
        }

        if (!windowsTheme)
        {
            InputBorderStyleManager.Remove(control);
            return;
        }

        InputBorderStyleManager.SetActiveProfile(control, palette.InputBorder, palette.ShowInputBorders);
    }

    /// <summary>
    /// Same pattern as the input border step, using the palette's Border colour and
    /// ShowControlPanelBorders flag.
    /// </summary>
    private static void ApplyControlPanelBorderPresentation(Control control, bool windowsTheme, ThemePalette palette)
    {
        if (!ControlPanelBorderStyleManager.IsHandledControl(control))
        {
            return;
        }

        if (!windowsTheme)
        {
            ControlPanelBorderStyleManager.Remove(control);
            return;
        }

        ControlPanelBorderStyleManager.SetActiveProfile(control, palette.Border, palette.ShowControlPanelBorders);
    }

    private static void ApplyToolStripPanelSurface(Control control)
    {
        if (!ThemeHelper.ShouldThemeControl(control))
        {
            return;
        }

        // RaisedSurface is used as the background; the last argument tells ThemeHelper whether a
        // non-Windows theme is active.
        var palette = ThemePalette.FromProfile(ResolveCurrentProfile());
        ThemeHelper.ApplyTheme(
            control,
            palette.IsDark,
            palette.RaisedSurface,
            palette.PrimaryText,
            palette.Accent,
            palette.Selection,
            palette.SelectionText,
            SelectedTheme != CalteMexTheme.RegularWindows);
    }

    private static void ApplyTitleSurface(Control control)
    {
        var tag = control.Tag as string;
        // The Tag must be a string containing the marker, compared ignoring case.
        if (tag is null || !tag.Contains(TitleSurfaceTag, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (SelectedTheme == CalteMexTheme.RegularWindows)
        {
            control.BackColor = SystemColors.ControlLight;
            control.ForeColor = SystemColors.ControlText;
            RoundedButtonStyler.RemoveRounding(control);
        }
        else
        {
            var palette = ThemePalette.FromProfile(ResolveCurrentProfile());
            control.BackColor = palette.RaisedSurface;
            control.ForeColor = palette.Accent;
            if (palette.UseRoundedCorners)
            {
                RoundedButtonStyler.ApplyRounding(control, 12);
            }
            else
            {
                RoundedButtonStyler.RemoveRounding(control);
            }
        }

        // Labels get middle-left text and 10 left and 8 right padding under every theme.
        if (control is Label label)
        {
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Padding = new Padding(10, 0, 8, 0);
        }
    }

    private static ThemeProfile ResolveCurrentProfile()
    {
        if (SelectedTheme == CalteMexTheme.Custom)
        {
            // If the settings hold no matching custom theme, the default built-in template is used
            // instead.
            return _appearance.FindSelectedCustomTheme()?.Clone(false) ?? ThemeProfile.CreateDefaultBuiltInTemplate();
        }

        return ThemeProfile.CreateBuiltIn(SelectedTheme);
    }

    /// <summary>
    /// Evaluated on each access, so it always matches the current SelectedTheme.
    /// </summary>
    private static IThemeApplicable CurrentImplementation => SelectedTheme == CalteMexTheme.RegularWindows
        ? RegularWindowsImplementation
        : ProfileThemeImplementation;

    private static void InvalidateRenderers()
    {
        Form[] forms;
        try
        {
            forms = Application.OpenForms.Cast<Form>().ToArray();
        }
        catch
        {
            return;
        }

        foreach (var form in forms)
        {
            if (form.IsDisposed || form.Disposing)
            {
                continue;
            }

            if (form.InvokeRequired)
            {
                try
                {
                    // Invoke waits for the reset to finish, unlike BeginInvoke in ApplyToForm, so
                    // the old theme is fully cleared before ApplyToOpenForms reapplies.
                    form.Invoke(new Action(() => InvalidateRenderer(form)));
                }
                catch (InvalidOperationException)
                {
                    // The form closed while the request was being marshalled.
                }
            }
            else
            {
                InvalidateRenderer(form);
            }
        }
    }

    /// <summary>
    /// Recursively strips theme leftovers from a control tree. Tool strips go back to System
    /// rendering and their items to Color.Empty.
    /// </summary>
    private static void InvalidateRenderer(Control control)
    {
        if (control.IsDisposed)
        {
            return;
        }

        ThemeImages.RemoveThemeImage(control);
        RoundedButtonStyler.RemoveRounding(control);
        FontOverrides.RestoreFont(control);
        InputBorderStyleManager.Remove(control);
        ControlPanelBorderStyleManager.Remove(control);

        if (control is MdiClient mdiClient)
        {
            MdiClientThemer.Reset(mdiClient);
        }

        if (control is TabControl tabControl)
        {
            TabControlThemer.Detach(tabControl);
        }

        // Drop-downs are not in Controls, so they are reset through InvalidateToolStrip.
        if (control is ToolStrip toolStrip)
        {
            toolStrip.RenderMode = ToolStripRenderMode.System;

            foreach (ToolStripItem item in toolStrip.Items)
            {
                item.BackColor = Color.Empty;

                if (item is ToolStripDropDownItem dropDownItem)
                {
                    InvalidateToolStrip(dropDownItem.DropDown);
                }
            }
        }

        foreach (Control child in control.Controls)
        {
            InvalidateRenderer(child);
        }
    }

    /// <summary>
    /// Performs the same reset as the ToolStrip branch of InvalidateRenderer, recursing into nested
    /// submenus.
    /// </summary>
    private static void InvalidateToolStrip(ToolStrip toolStrip)
    {
        if (toolStrip.IsDisposed)
        {
            return;
        }

        toolStrip.RenderMode = ToolStripRenderMode.System;

        foreach (ToolStripItem item in toolStrip.Items)
        {
            item.BackColor = Color.Empty;

            if (item is ToolStripDropDownItem dropDownItem)
            {
                InvalidateToolStrip(dropDownItem.DropDown);
            }
        }
    }

    /// <summary>
    /// The Tag check comes first. Type names are matched by substring, and MosaicGalleryForm is
    /// skipped only when the control is a Form.
    /// </summary>
    private static bool ShouldSkip(Control control)
    {
        if (control.Tag is string tag && tag.Contains(SkipThemeTag, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var typeName = control.GetType().Name;

        if (control is WebBrowser)
        {
            return true;
        }

        if (typeName.Contains("WebView2", StringComparison.OrdinalIgnoreCase)
            || typeName.Contains("ElementHost", StringComparison.OrdinalIgnoreCase)
            || typeName.Contains("MagnifierOverlay", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (control is Form && typeName.Equals("MosaicGalleryForm", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Empty marker value for the weak tables; only whether a key is present matters.
    /// </summary>
    private sealed class RegistrationToken
    {
    }
}
