/*
 * Attaches a "?" help badge to a user-control section and keeps it in step with that section's
 * title. Attach registers the help context id, then finds a title label: first a "SectionTitle"
 * field read by reflection, otherwise the topmost visible label with text. It also finds a
 * text-mode checkbox by score and a badge button, which is either one already tagged with a
 * BadgeController or one matched by name or text. A second Attach on the same section only updates
 * the existing controller, found through the button's Tag. Otherwise a BadgeController is stored
 * in that Tag and reacts to title, checkbox, badge and section events. It keeps the tooltip and
 * accessible name current, repositions the badge, and tears itself down when the button is
 * disposed.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using CalteMex.Help.WinForms;
using CalteMex.Theming;

namespace CalteMex.UI;

public static class ContextualHelpBadge
{
    /// <summary>
    /// Given to a newly created badge, and also an exact-name match when looking for a badge
    /// already present.
    /// </summary>
    private const string BadgeName = "ContextualHelpBadge";

    /// <summary>
    /// Can be called again for the same section to change its context; contextId must be positive,
    /// so 0 or -1 throws before anything is registered.
    /// </summary>
    public static void Attach(UserControl sectionControl, int contextId, Form preferredOwner)
    {
        ArgumentNullException.ThrowIfNull(sectionControl);
        ArgumentNullException.ThrowIfNull(preferredOwner);
        if (contextId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(contextId));
        }

        // The context is set before the title lookup, so a section with no usable title still gets
        // its help context, just without a badge.
        HtmlHelpService.SetContext(sectionControl, contextId);
        var sectionTitle = ResolveSectionTitle(sectionControl);
        if (sectionTitle is null || sectionTitle.IsDisposed)
        {
            return;
        }

        var textModeCheckBox = ResolveTextModeCheckBox(sectionControl);
        // A button already carrying a controller is preferred over any name-matched button, so
        // re-attaching finds the same badge.
        var preferredButton = EnumerateDescendants(sectionControl)
            .OfType<Button>()
            .FirstOrDefault(button => button.Tag is BadgeController)
            ?? ResolveBadgeButton(sectionControl);

        // True only when a found button sits in a TableLayoutPanel alongside the title; then the
        // section is not registered for shared title-bar styling, and the controller is told not
        // to use shared layout. With no button found this is false.
        var preferChecklistLabel = preferredButton?.Parent is TableLayoutPanel
            && sectionTitle.Parent == preferredButton.Parent;
        if (!preferChecklistLabel)
        {
            UserControlTitleBarStyleManager.RegisterSection(sectionControl, sectionTitle, null);
        }

        // Returns before styling or adding anything, so repeated calls never create a second
        // controller or add the button twice.
        if (preferredButton?.Tag is BadgeController existingBadge)
        {
            existingBadge.UpdateContext(contextId, preferredOwner);
            return;
        }

        var button = preferredButton ?? CreateBadgeButton();
        ApplicationThemeManager.PreserveCustomAppearance(button);
        UserControlHeaderButtonStyleManager.ApplyToTitleBar(button, sectionTitle);
        // A reused button already in the control tree stays where it is; only a newly created one
        // is added to the section.
        if (button.Parent is null)
        {
            sectionControl.Controls.Add(button);
        }

        var badge = new BadgeController(sectionControl, sectionTitle, textModeCheckBox, button, contextId, preferredOwner, !preferChecklistLabel);
        // The Tag must be set before handlers run, because it is how later Attach calls recognise
        // this badge.
        button.Tag = badge;
        badge.AttachHandlers();
    }

    /// <summary>
    /// Returns the first match in depth-first order; for example a button whose text is " ? " trims
    /// to "?" and matches even with an unrelated name.
    /// </summary>
    private static Button? ResolveBadgeButton(Control root)
    {
        return EnumerateDescendants(root)
            .OfType<Button>()
            .FirstOrDefault(button =>
            {
                var name = button.Name ?? string.Empty;
                var text = button.Text?.Trim() ?? string.Empty;
                var accessibleName = button.AccessibleName ?? string.Empty;
                return string.Equals(name, BadgeName, StringComparison.Ordinal)
                    || text == "?"
                    || name.Contains("ContextualHelp", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("HelpBadge", StringComparison.OrdinalIgnoreCase)
                    || accessibleName.Contains("contextual help", StringComparison.OrdinalIgnoreCase);
            });
    }

    private static Button CreateBadgeButton()
    {
        var button = UserControlHeaderButtonStyleManager.CreateContextualHelpButton(BadgeName, "Contextual help");
        button.AccessibleRole = AccessibleRole.PushButton;
        return button;
    }

    private static Label? ResolveSectionTitle(Control root)
    {
        // Walks from the concrete type up through its base types; a field that is missing, null or
        // not a Label moves on to the next base type.
        for (var type = root.GetType(); type is not null; type = type.BaseType!)
        {
            if (type.GetField("SectionTitle", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                    ?.GetValue(root) is Label titleLabel)
            {
                return titleLabel;
            }
        }

        // Among visible labels with non-blank text, the highest wins, and at equal Top the larger
        // font wins.
        return EnumerateDescendants(root)
            .OfType<Label>()
            .Where(label => label.Visible && !string.IsNullOrWhiteSpace(label.Text))
            .OrderBy(label => label.Top)
            .ThenByDescending(label => label.Font.Size)
            .FirstOrDefault();
    }

    /// <summary>
    /// Checkboxes scoring 0 are excluded, so the result is null when none match; ties go to the one
    /// higher up.
    /// </summary>
    private static CheckBox? ResolveTextModeCheckBox(Control root)
    {
        return EnumerateDescendants(root)
            .OfType<CheckBox>()
            .Select(checkBox => new
            {
                CheckBox = checkBox,
                Score = ScoreTextModeCheckBox(checkBox),
            })
            .Where(candidate => candidate.Score > 0)
            .OrderByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.CheckBox.Top)
            .Select(candidate => candidate.CheckBox)
            .FirstOrDefault();
    }

    /// <summary>
    /// The name part and the text part add up: a checkbox named "chkFreeTextMode" with text "Text
    /// mode" scores 100 + 60 = 160, and one named "TextModeToggle" with text "Use text mode" scores
    /// 80 + 40 = 120.
    /// </summary>
    private static int ScoreTextModeCheckBox(CheckBox checkBox)
    {
        var score = 0;
        var name = checkBox.Name ?? string.Empty;
        var text = checkBox.Text?.Trim() ?? string.Empty;

        if (name.Contains("FreeTextMode", StringComparison.OrdinalIgnoreCase))
        {
            score += 100;
        }
        else if (name.Contains("TextMode", StringComparison.OrdinalIgnoreCase))
        {
            score += 80;
        }

        if (text.Equals("Text mode", StringComparison.OrdinalIgnoreCase))
        {
            score += 60;
        }
        else if (text.Contains("text mode", StringComparison.OrdinalIgnoreCase))
        {
            score += 40;
        }

        return score;
    }

    /// <summary>
    /// Lazy, recursive pre-order walk: each child is yielded, then its whole subtree, before the
    /// next sibling.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Control> EnumerateDescendants(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (var descendant in EnumerateDescendants(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Lives in the badge button's Tag and owns its own ToolTip; its lifetime ends when the button
    /// is disposed.
    /// </summary>
    private sealed class BadgeController : IDisposable
    {
        private readonly UserControl _sectionControl;
        private readonly Label _titleLabel;
        private readonly CheckBox? _textModeCheckBox;
        private readonly Button _badge;
        private readonly ToolTip _toolTip;
        /// <summary>
        /// Selects, in RepositionBadge, between the shared header normalisation and styling the
        /// badge directly onto the title bar.
        /// </summary>
        private readonly bool _useSharedSectionLayout;
        private int _contextId;
        private Form _preferredOwner;
        private bool _attached;
        private bool _disposed;
        /// <summary>
        /// Re-entrancy guard: repositioning moves or resizes controls, which raises the very layout
        /// events that call RepositionBadge again.
        /// </summary>
        private bool _positioning;
        /// <summary>
        /// Starts empty so the first ClientSizeChanged with a real size always triggers a
        /// reposition.
        /// </summary>
        private Size _lastSectionClientSize = Size.Empty;

        public BadgeController(UserControl sectionControl, Label titleLabel, CheckBox? textModeCheckBox, Button badge, int contextId, Form preferredOwner, bool useSharedSectionLayout)
        {
            _sectionControl = sectionControl;
            _titleLabel = titleLabel;
            _textModeCheckBox = textModeCheckBox;
            _badge = badge;
            _contextId = contextId;
            _preferredOwner = preferredOwner;
            _useSharedSectionLayout = useSharedSectionLayout;
            // Times in milliseconds: the tip appears after 350, stays 8000, and 100 between tips;
            // ShowAlways lets it show while the form is inactive.
            _toolTip = new ToolTip
            {
                AutoPopDelay = 8000,
                InitialDelay = 350,
                ReshowDelay = 100,
                ShowAlways = true,
            };
        }

        public void AttachHandlers()
        {
            // Idempotent, and a no-op after disposal, so handlers are never hooked twice.
            if (_attached || _disposed)
            {
                return;
            }

            _badge.Click += HelpBadge_Click;
            _badge.KeyDown += HelpBadge_KeyDown;
            _badge.Disposed += HelpBadge_Disposed;
            _badge.SizeChanged += TitleTextMode_LayoutChanged;
            _titleLabel.TextChanged += TitleText_Changed;
            _titleLabel.LocationChanged += TitleTextMode_LayoutChanged;
            _titleLabel.SizeChanged += TitleTextMode_LayoutChanged;
            _titleLabel.VisibleChanged += TitleTextMode_LayoutChanged;
            _titleLabel.BackColorChanged += TitleTextMode_LayoutChanged;
            if (_textModeCheckBox is { } textModeCheckBox)
            {
                textModeCheckBox.TextChanged += TitleTextMode_LayoutChanged;
                textModeCheckBox.SizeChanged += TitleTextMode_LayoutChanged;
                textModeCheckBox.VisibleChanged += TitleTextMode_LayoutChanged;
            }

            _sectionControl.ClientSizeChanged += SectionControl_ClientSizeChanged;
            _attached = true;
            // Tooltip and position are set right away rather than waiting for the first event.
            UpdateTooltipAndAccessibility();
            RepositionBadge();
        }

        public void UpdateContext(int contextId, Form preferredOwner)
        {
            if (_disposed)
            {
                return;
            }

            _contextId = contextId;
            _preferredOwner = preferredOwner;
            UpdateTooltipAndAccessibility();
            RepositionBadge();
        }

        private void HelpBadge_Click(object? sender, EventArgs e)
        {
            ShowHelp();
        }

        private void HelpBadge_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode is not (Keys.Enter or Keys.Space))
            {
                return;
            }

            ShowHelp();
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        private void ShowHelp()
        {
            // Help is owned by the form now hosting the section, falling back to the owner given
            // at Attach when the section is not in a form.
            HtmlHelpService.ShowContext(_sectionControl.FindForm() ?? _preferredOwner, _contextId);
        }

        private void TitleText_Changed(object? sender, EventArgs e)
        {
            UpdateTooltipAndAccessibility();
            RepositionBadge();
        }

        private void TitleTextMode_LayoutChanged(object? sender, EventArgs e)
        {
            RepositionBadge();
        }

        private void SectionControl_ClientSizeChanged(object? sender, EventArgs e)
        {
            var currentClientSize = _sectionControl.ClientSize;
            // Repeated notifications with an unchanged size are skipped.
            if (currentClientSize == _lastSectionClientSize)
            {
                return;
            }

            _lastSectionClientSize = currentClientSize;
            RepositionBadge();
        }

        private void UpdateTooltipAndAccessibility()
        {
            // A title of "  Invoices " gives "Help for Invoices"; a blank title gives "Help for
            // this section".
            var sectionName = string.IsNullOrWhiteSpace(_titleLabel.Text)
                ? "this section"
                : _titleLabel.Text.Trim();
            _badge.AccessibleName = $"Help for {sectionName}";
            _badge.AccessibleDescription = "Opens the CalteMex Help topic for this section.";
            _toolTip.SetToolTip(_badge, ToolTipTextFormatter.Wrap($"Open help for {sectionName}", 72));
        }

        private void RepositionBadge()
        {
            // Layout events can still arrive while controls are being torn down, so any disposed
            // participant stops the work.
            if (_disposed || _positioning || _badge.IsDisposed || _titleLabel.IsDisposed || _sectionControl.IsDisposed)
            {
                return;
            }

            try
            {
                _positioning = true;
                if (_useSharedSectionLayout)
                {
                    UserControlHeaderLayoutManager.Normalize(_sectionControl, _titleLabel);
                    // This return still passes through finally, so the guard is always cleared.
                    return;
                }

                UserControlHeaderButtonStyleManager.ApplyToTitleBar(_badge, _titleLabel);
                // Keeps the badge above the title label in z-order so it is not hidden behind it.
                _badge.BringToFront();
            }
            finally
            {
                _positioning = false;
            }
        }

        private void HelpBadge_Disposed(object? sender, EventArgs e)
        {
            // Disposing the button is what disposes the controller, so no other owner has to track
            // it.
            Dispose();
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Handlers are removed only if they were added; the tooltip is disposed either way,
            // and a second call does nothing.
            if (_attached)
            {
                _badge.Click -= HelpBadge_Click;
                _badge.KeyDown -= HelpBadge_KeyDown;
                _badge.Disposed -= HelpBadge_Disposed;
                _badge.SizeChanged -= TitleTextMode_LayoutChanged;
                _titleLabel.TextChanged -= TitleText_Changed;
                _titleLabel.LocationChanged -= TitleTextMode_LayoutChanged;
                _titleLabel.SizeChanged -= TitleTextMode_LayoutChanged;
                _titleLabel.VisibleChanged -= TitleTextMode_LayoutChanged;
                _titleLabel.BackColorChanged -= TitleTextMode_LayoutChanged;
                if (_textModeCheckBox is { } textModeCheckBox)
                {
                    textModeCheckBox.TextChanged -= TitleTextMode_LayoutChanged;
                    textModeCheckBox.SizeChanged -= TitleTextMode_LayoutChanged;
                    textModeCheckBox.VisibleChanged -= TitleTextMode_LayoutChanged;
                }
                _sectionControl.ClientSizeChanged -= SectionControl_ClientSizeChanged;
            }

            _toolTip.Dispose();
        }
    }
}
