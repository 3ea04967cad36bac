/*
 * Lays out the title bar of a section UserControl. The title label is stretched across the top,
 * and input controls whose vertical centre lies in that band are sorted into collapse buttons,
 * which are placed from the left, and trailing chrome (other controls, then full-screen, then
 * help), which is right-aligned. The title's padding is then set so its text clears both groups.
 * Normalize stops overlapping layouts of the same section through a shared set, while
 * RefreshHeaderAppearance only restyles and moves nothing. A shared dictionary remembers the first
 * width seen for trailing text boxes and combo boxes, so a header squeezed on one pass widens them
 * again on a later pass.
 */
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using CalteMex.Theming;

namespace CalteMex.UI;

public static class UserControlHeaderLayoutManager
{
    private const int HeaderLeftMargin = 4;
    private const int HeaderRightMargin = 8;
    private const int HeaderControlSpacing = 6;
    private const int GapAfterTitle = 8;
    /// <summary>
    /// Bounds for the clamp in GetPreferredTitleWidth; when the header is crowded, chrome may
    /// squeeze the title down to MinimumTitleWidth.
    /// </summary>
    private const int MinimumTitleWidth = 56;
    private const int MaximumPreferredTitleWidth = 220;
    /// <summary>
    /// ShrinkFlexibleControls never takes a text box or combo box below this width; controls that
    /// are already narrower keep their width.
    /// </summary>
    private const int MinimumFlexibleControlWidth = 84;

    /// <summary>
    /// Guards both shared collections below; the layout work itself runs outside the lock.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Keyed by control instance; holds the width recorded the first time a trailing control was
    /// laid out, and entries for disposed controls are pruned in EnsurePreferredWidths.
    /// </summary>
    private static readonly Dictionary<Control, int> PreferredWidths = new();
    /// <summary>
    /// Sections that are in the middle of a layout; a second Normalize call for the same section
    /// returns at once instead of waiting.
    /// </summary>
    private static readonly HashSet<UserControl> ActiveLayouts = new();

    /// <summary>
    /// Bounds are measured relative to the section once, before anything moves, and are not
    /// refreshed after placement.
    /// </summary>
    private sealed record HeaderControlInfo(Control Control, Rectangle Bounds);

    public static void Normalize(UserControl sectionControl, Label titleLabel)
    {
        ArgumentNullException.ThrowIfNull(sectionControl);
        ArgumentNullException.ThrowIfNull(titleLabel);

        if (sectionControl.IsDisposed || titleLabel.IsDisposed)
        {
            return;
        }

        lock (SyncRoot)
        {
            // Add returns false when this section is already being laid out, so the nested or
            // concurrent call is dropped rather than queued.
            if (!ActiveLayouts.Add(sectionControl))
            {
                return;
            }
        }

        try
        {
            NormalizeCore(sectionControl, titleLabel);
        }
        finally
        {
            // Runs in finally so that a layout which throws does not leave the section blocked
            // from every later Normalize call.
            lock (SyncRoot)
            {
                ActiveLayouts.Remove(sectionControl);
            }
        }
    }

    /// <summary>
    /// Restyles only help and full-screen buttons and text-mode check boxes found anywhere under
    /// headerHost; unlike NormalizeCore it does not check whether they sit in the title band.
    /// </summary>
    public static void RefreshHeaderAppearance(Control headerHost, Label titleLabel)
    {
        ArgumentNullException.ThrowIfNull(headerHost);
        ArgumentNullException.ThrowIfNull(titleLabel);

        if (headerHost.IsDisposed || titleLabel.IsDisposed)
        {
            return;
        }

        foreach (Control descendant in EnumerateDescendants(headerHost))
        {
            if (descendant.IsDisposed)
            {
                continue;
            }

            if (descendant is Button button &&
                (IsContextualHelpButton(button) || IsFullScreenControl(button)))
            {
                ApplicationThemeManager.PreserveCustomAppearance(button);
                UserControlHeaderButtonStyleManager.ApplyToTitleBar(button, titleLabel);
                if (IsContextualHelpButton(button))
                {
                    // Help buttons always show "?", which also lets IsContextualHelpButton match
                    // them by text on later passes.
                    button.Text = "?";
                }
                continue;
            }

            if (descendant is CheckBox checkBox && IsEmbeddedFreeTextModeCheckBox(checkBox))
            {
                ApplyEmbeddedFreeTextModeCheckBoxAppearance(checkBox, titleLabel);
            }
        }
    }

    private static void NormalizeCore(UserControl sectionControl, Label titleLabel)
    {
        EnsureTitleLabelText(sectionControl, titleLabel);

        // The title band is at least 34 px high, whatever the style manager returns.
        var titleBarHeight = Math.Max(UserControlTitleBarStyleManager.GetEffectiveHeight(), 34);

        titleLabel.Visible = true;
        titleLabel.AutoSize = false;
        titleLabel.AutoEllipsis = true;
        // Every alignment is moved to the middle row, keeping only its horizontal part: TopRight
        // becomes MiddleRight, and BottomLeft or any left value becomes MiddleLeft.
        titleLabel.TextAlign = titleLabel.TextAlign switch
        {
            ContentAlignment.MiddleRight or ContentAlignment.TopRight or ContentAlignment.BottomRight => ContentAlignment.MiddleRight,
            ContentAlignment.MiddleCenter or ContentAlignment.TopCenter or ContentAlignment.BottomCenter => ContentAlignment.MiddleCenter,
            _ => ContentAlignment.MiddleLeft
        };

        // Only a label that is a direct child is stretched across the full width; a nested label
        // keeps its place, and its real bounds are used below.
        if (titleLabel.Parent == sectionControl)
        {
            titleLabel.Location = Point.Empty;
            titleLabel.Size = new Size(Math.Max(1, sectionControl.ClientSize.Width), titleBarHeight);
            titleLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        }

        titleLabel.BringToFront();

        var titleBounds = GetBoundsRelativeToSection(sectionControl, titleLabel);
        if (titleBounds.Height <= 0)
        {
            // Fallback so that a label with zero height still defines a band for centring and for
            // the hit test.
            titleBounds.Height = titleBarHeight;
        }

        // EnumerateDescendants does not descend into UserControls or input controls, so headers of
        // nested sections are not collected here.
        var headerControls = EnumerateDescendants(sectionControl)
            .Where(c => !ReferenceEquals(c, titleLabel))
            .Where(c => !c.IsDisposed && c.Visible)
            .Select(c => new HeaderControlInfo(c, GetBoundsRelativeToSection(sectionControl, c)))
            .Where(info => IsHeaderActionControl(info.Control, info.Bounds, titleBounds))
            .ToList();

        // The four groups do not overlap, with precedence collapse, then help, then full-screen,
        // then the rest, and each group is sorted by its current left edge.
        var collapseControls = headerControls
            .Where(info => IsCollapseControl(info.Control))
            .OrderBy(info => info.Bounds.Left)
            .ToList();

        var helpControls = headerControls
            .Where(info => collapseControls.All(collapse => collapse.Control != info.Control) && IsContextualHelpButton(info.Control))
            .OrderBy(info => info.Bounds.Left)
            .ToList();

        var fullScreenControls = headerControls
            .Where(info => collapseControls.All(collapse => collapse.Control != info.Control) && helpControls.All(help => help.Control != info.Control) && IsFullScreenControl(info.Control))
            .OrderBy(info => info.Bounds.Left)
            .ToList();

        var trailingControls = headerControls
            .Where(info => collapseControls.All(collapse => collapse.Control != info.Control) && helpControls.All(help => help.Control != info.Control) && fullScreenControls.All(fullScreen => fullScreen.Control != info.Control))
            .OrderBy(info => info.Bounds.Left)
            .ToList();

        // The list order is the left-to-right placement order, so help buttons end up at the far
        // right.
        var trailingChromeControls = new List<HeaderControlInfo>();
        trailingChromeControls.AddRange(trailingControls);
        trailingChromeControls.AddRange(fullScreenControls);
        trailingChromeControls.AddRange(helpControls);

        // Enforce theme-independent action button styling across all headers.
        foreach (var chromeControl in fullScreenControls.Concat(helpControls))
        {
            if (chromeControl.Control is Button actionButton)
            {
                ApplicationThemeManager.PreserveCustomAppearance(actionButton);
                UserControlHeaderButtonStyleManager.ApplyToTitleBar(actionButton, titleLabel);
                if (IsContextualHelpButton(actionButton))
                {
                    actionButton.Text = "?";
                }
            }
        }

        // Text-mode check boxes take the title's colours so they blend into the bar.
        foreach (var trailingControl in trailingControls)
        {
            if (IsEmbeddedFreeTextModeCheckBox(trailingControl.Control) && trailingControl.Control is CheckBox checkBox)
            {
                ApplyEmbeddedFreeTextModeCheckBoxAppearance(checkBox, titleLabel);
            }
        }

        // Stays 0 when there are no collapse controls and becomes the title's left padding.
        // Example: one 20 px button is placed at x=4, collapseX becomes 4+20+6=30, and
        // collapseLeft becomes 38.
        var collapseLeft = 0;
        if (collapseControls.Count > 0)
        {
            var collapseX = HeaderLeftMargin;
            foreach (var collapseInfo in collapseControls)
            {
                var collapseControl = collapseInfo.Control;
                // Centres the control in the band; a control taller than the band is pinned to the
                // band's top by Math.Max. Example: band 34, control 20 gives an offset of 7.
                var collapseY = titleBounds.Top + Math.Max(0, (titleBounds.Height - collapseControl.Height) / 2);
                PlaceControl(sectionControl, collapseControl, collapseX, collapseY);
                collapseControl.BringToFront();
                collapseX += collapseControl.Width + HeaderControlSpacing;
            }

            collapseLeft = collapseX + GapAfterTitle;
        }

        // With no trailing chrome, the title gets only the style manager's right padding plus left
        // padding that clears the collapse buttons.
        if (trailingChromeControls.Count == 0)
        {
            ApplyTitleLabelPadding(titleLabel, UserControlTitleBarStyleManager.GetEffectiveRightPadding(), collapseLeft);
            // The title spans the full width, so the collapse controls are brought in front of it
            // again afterwards.
            titleLabel.BringToFront();
            foreach (var collapseInfo in collapseControls)
            {
                collapseInfo.Control.BringToFront();
            }
            return;
        }

        // Records any new widths and then resets flexible controls to them, so widths shrunk on an
        // earlier pass grow back before anything is measured.
        EnsurePreferredWidths(trailingChromeControls);
        RestorePreferredWidths(trailingChromeControls);

        var titleLeft = Math.Max(collapseLeft, Math.Max(0, titleBounds.Left));
        var preferredTitleWidth = GetPreferredTitleWidth(titleLabel);
        var minimumPreferredRight = titleLeft + preferredTitleWidth + GapAfterTitle;
        var minimumTitleRight = titleLeft + MinimumTitleWidth;
        // The right edge for the chrome; it never falls below titleLeft plus the minimum title
        // width.
        var available = Math.Max(minimumTitleRight, sectionControl.ClientSize.Width - HeaderRightMargin);
        var spacing = HeaderControlSpacing;
        var chromePixels = ComputeTotalWidth(trailingChromeControls, spacing);
        // Width budget for the chrome if the title keeps its preferred width. Example: client
        // width 400, titleLeft 0, preferred title 100 gives available 392, minimumPreferredRight
        // 108 and a budget of 284.
        var maxChromePixels = Math.Max(0, available - minimumPreferredRight);

        // First response to overflow: shrink text boxes and combo boxes.
        if (chromePixels > maxChromePixels)
        {
            ShrinkFlexibleControls(trailingChromeControls, chromePixels - maxChromePixels);
            chromePixels = ComputeTotalWidth(trailingChromeControls, spacing);
        }

        // Second response: tighten the spacing from 6 to 3 px.
        if (chromePixels > maxChromePixels && spacing > 3)
        {
            spacing = 3;
            chromePixels = ComputeTotalWidth(trailingChromeControls, spacing);
        }

        var chromeLeft = available - chromePixels;
        // If the chrome would cut the title below its minimum width, it starts at titleLeft+56 and
        // may run past the right margin. Example: available 392, chrome 350 and titleLeft 0 give
        // chromeLeft 42, which moves to 56.
        if (chromeLeft < titleLeft + MinimumTitleWidth)
        {
            chromeLeft = Math.Max(4, titleLeft + MinimumTitleWidth);
        }

        var maxChromeLeft = Math.Max(0, available - chromeLeft);
        // Another shrink against the room left of available. Continuing the example: maxChromeLeft
        // 336 gives an overflow of 14. chromeLeft is then recomputed from the right edge, with a
        // floor of 4.
        if (chromePixels > maxChromeLeft)
        {
            ShrinkFlexibleControls(trailingChromeControls, chromePixels - maxChromeLeft);
            chromePixels = ComputeTotalWidth(trailingChromeControls, spacing);
            chromeLeft = Math.Max(4, available - chromePixels);
        }

        // Places the chrome left to right using whichever spacing is in effect.
        var cursor = chromeLeft;
        foreach (var infoBounds in trailingChromeControls)
        {
            var ctrl = infoBounds.Control;
            var y = titleBounds.Top + Math.Max(0, (titleBounds.Height - ctrl.Height) / 2);
            PlaceControl(sectionControl, ctrl, cursor, y);
            ctrl.BringToFront();
            cursor += ctrl.Width + spacing;
        }

        // When the label spans the full width, this stops the title text 8 px left of the chrome,
        // and never uses less than the style manager's padding.
        var rightPadding = Math.Max(UserControlTitleBarStyleManager.GetEffectiveRightPadding(), sectionControl.ClientSize.Width - chromeLeft + HeaderRightMargin);
        ApplyTitleLabelPadding(titleLabel, rightPadding, collapseLeft);
        titleLabel.BringToFront();
        foreach (var collapseInfo in collapseControls)
        {
            collapseInfo.Control.BringToFront();
        }
        // Chrome is brought to front last so that it draws above the full-width title label.
        foreach (var trailingChromeControl in trailingChromeControls)
        {
            trailingChromeControl.Control.BringToFront();
        }
    }

    /// <summary>
    /// Fallback order: existing text, then the trimmed Tag string, then the control's Name, then
    /// its type name; every "Control" is removed from the last two, ignoring case.
    /// </summary>
    private static void EnsureTitleLabelText(UserControl sectionControl, Label titleLabel)
    {
        if (!string.IsNullOrWhiteSpace(titleLabel.Text))
        {
            return;
        }

        if (sectionControl.Tag is string tagTitle && !string.IsNullOrWhiteSpace(tagTitle))
        {
            titleLabel.Text = tagTitle.Trim();
            return;
        }

        var rawName = sectionControl.Name;
        if (string.IsNullOrWhiteSpace(rawName))
        {
            rawName = sectionControl.GetType().Name;
        }

        rawName = rawName.Replace("Control", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
        titleLabel.Text = InsertSpacesBeforeCapitals(rawName);
    }

    /// <summary>
    /// Adds a space before each capital that is not the first character and does not follow
    /// whitespace, so "customerDetails" becomes "customer Details" and "ABC" becomes "A B C"; blank
    /// input yields "Section".
    /// </summary>
    private static string InsertSpacesBeforeCapitals(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Section";
        }

        var result = new System.Text.StringBuilder(value.Length + 8);
        for (var index = 0; index < value.Length; index++)
        {
            var current = value[index];
            if (index > 0 && char.IsUpper(current) && !char.IsWhiteSpace(value[index - 1]))
            {
                result.Append(' ');
            }

            result.Append(current);
        }

        return result.ToString().Trim();
    }

    /// <summary>
    /// Container types are rejected first, then anything not in the input-control list, then
    /// anything taller than the band plus 6 px; what remains counts if its vertical centre lies
    /// inside the band, edges included.
    /// </summary>
    private static bool IsHeaderActionControl(Control control, Rectangle controlBounds, Rectangle titleBounds)
    {
        if (control is Label or PictureBox or Panel or GroupBox or UserControl or ToolStrip)
        {
            return false;
        }

        if (control is not (Button or TextBoxBase or ComboBox or CheckBox or NumericUpDown or DateTimePicker))
        {
            return false;
        }

        if (control.Height > titleBounds.Height + 6)
        {
            return false;
        }

        var controlCenterY = controlBounds.Top + (controlBounds.Height / 2);
        return controlCenterY >= titleBounds.Top && controlCenterY <= titleBounds.Bottom;
    }

    /// <summary>
    /// The name must match exactly, ignoring case; accessible names match on substrings.
    /// </summary>
    private static bool IsCollapseControl(Control control)
    {
        var name = control.Name ?? string.Empty;
        var accessibleName = control.AccessibleName ?? string.Empty;
        return name.Equals("btn_CollapseSection", StringComparison.OrdinalIgnoreCase)
            || accessibleName.Contains("collapse panel", StringComparison.OrdinalIgnoreCase)
            || accessibleName.Contains("expand panel", StringComparison.OrdinalIgnoreCase)
            || accessibleName.Contains("expand or collapse", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches on a trimmed "?" text, on name fragments, or on an accessible name containing
    /// "contextual help".
    /// </summary>
    private static bool IsContextualHelpButton(Control control)
    {
        var name = control.Name ?? string.Empty;
        var text = control.Text?.Trim() ?? string.Empty;
        var accessibleName = control.AccessibleName ?? string.Empty;
        return text == "?"
            || name.Contains("ContextualHelp", StringComparison.OrdinalIgnoreCase)
            || name.Contains("HelpBadge", StringComparison.OrdinalIgnoreCase)
            || accessibleName.Contains("contextual help", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches on name or accessible-name fragments, ignoring case, or on one of two glyph texts.
    /// </summary>
    private static bool IsFullScreenControl(Control control)
    {
        var name = control.Name ?? string.Empty;
        var text = control.Text?.Trim() ?? string.Empty;
        var accessibleName = control.AccessibleName ?? string.Empty;

        return name.Contains("Fullscreen", StringComparison.OrdinalIgnoreCase)
            || name.Contains("FullScreen", StringComparison.OrdinalIgnoreCase)
            || accessibleName.Contains("full-screen", StringComparison.OrdinalIgnoreCase)
            || accessibleName.Contains("fullscreen", StringComparison.OrdinalIgnoreCase)
            || text is "⛶" or "❐";
    }

    /// <summary>
    /// Only check boxes qualify, matched on name fragments or on text containing "text mode".
    /// </summary>
    private static bool IsEmbeddedFreeTextModeCheckBox(Control control)
    {
        var checkBox = control as CheckBox;
        if (checkBox is null)
        {
            return false;
        }

        var name = checkBox.Name ?? string.Empty;
        var text = checkBox.Text?.Trim() ?? string.Empty;
        return name.Contains("FreeTextMode", StringComparison.OrdinalIgnoreCase)
            || name.Contains("TextMode", StringComparison.OrdinalIgnoreCase)
            || text.Equals("Text mode", StringComparison.OrdinalIgnoreCase)
            || text.Contains("text mode", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Hover and pressed colours equal the back colour, so the flat check box shows no highlight.
    /// </summary>
    private static void ApplyEmbeddedFreeTextModeCheckBoxAppearance(CheckBox checkBox, Label titleLabel)
    {
        ApplicationThemeManager.PreserveCustomAppearance(checkBox);
        checkBox.UseVisualStyleBackColor = false;
        checkBox.FlatStyle = FlatStyle.Flat;
        checkBox.BackColor = titleLabel.BackColor;
        checkBox.ForeColor = titleLabel.ForeColor;
        checkBox.FlatAppearance.BorderSize = 0;
        checkBox.FlatAppearance.MouseOverBackColor = titleLabel.BackColor;
        checkBox.FlatAppearance.MouseDownBackColor = titleLabel.BackColor;
    }

    /// <summary>
    /// Text measurement falls back to PreferredWidth and then to the minimum if it throws. The
    /// label's left padding, which may be collapseLeft from an earlier pass, is added plus 8, and
    /// the result is clamped to 56–220. Example: 150 + 38 + 8 gives 196.
    /// </summary>
    private static int GetPreferredTitleWidth(Label titleLabel)
    {
        int measured;
        try
        {
            measured = TextRenderer.MeasureText(titleLabel.Text ?? string.Empty, titleLabel.Font).Width;
        }
        catch
        {
            try
            {
                measured = titleLabel.PreferredWidth;
            }
            catch
            {
                measured = MinimumTitleWidth;
            }
        }

        measured += Math.Max(0, titleLabel.Padding.Left) + 8;
        return Math.Clamp(measured, MinimumTitleWidth, MaximumPreferredTitleWidth);
    }

    /// <summary>
    /// Only the first width seen is kept, floored at 1; later width changes to a control are not
    /// recorded.
    /// </summary>
    private static void EnsurePreferredWidths(IEnumerable<HeaderControlInfo> controls)
    {
        lock (SyncRoot)
        {
            foreach (var info in controls)
            {
                var control = info.Control;
                if (!PreferredWidths.ContainsKey(control))
                {
                    PreferredWidths[control] = Math.Max(1, control.Width);
                }
            }

            RemoveDeadPreferredWidthEntries();
        }
    }

    /// <summary>
    /// Only flexible controls are reset; buttons and check boxes keep their current widths.
    /// </summary>
    private static void RestorePreferredWidths(IEnumerable<HeaderControlInfo> controls)
    {
        lock (SyncRoot)
        {
            foreach (var info in controls)
            {
                var control = info.Control;
                if (!IsFlexibleControl(control) || !PreferredWidths.TryGetValue(control, out var preferredWidth))
                {
                    continue;
                }

                if (control.Width != preferredWidth)
                {
                    control.Width = preferredWidth;
                }
            }
        }
    }

    /// <summary>
    /// Shrinks the widest controls first, each down to at most 84, until the overflow is covered;
    /// whatever cannot be absorbed is ignored. Example: widths 200 and 120 with overflow 150 become
    /// 84 (116 taken) and 86 (34 taken).
    /// </summary>
    private static void ShrinkFlexibleControls(IReadOnlyList<HeaderControlInfo> controlsByPosition, int overflow)
    {
        if (overflow <= 0)
        {
            return;
        }

        var flexible = controlsByPosition
            .Select(info => info.Control)
            .Where(IsFlexibleControl)
            .OrderByDescending(c => c.Width)
            .ToList();

        foreach (var control in flexible)
        {
            if (overflow <= 0)
            {
                break;
            }

            var shrinkBy = Math.Min(Math.Max(0, control.Width - MinimumFlexibleControlWidth), overflow);
            if (shrinkBy > 0)
            {
                control.Width -= shrinkBy;
                overflow -= shrinkBy;
            }
        }
    }

    private static bool IsFlexibleControl(Control control)
    {
        return control is TextBoxBase or ComboBox;
    }

    /// <summary>
    /// Each width counts as at least 1, plus one gap between neighbours. Example: 80, 24 and 24
    /// with spacing 6 give 140.
    /// </summary>
    private static int ComputeTotalWidth(IReadOnlyCollection<HeaderControlInfo> controlsByPosition, int spacing)
    {
        if (controlsByPosition.Count == 0)
        {
            return 0;
        }

        return controlsByPosition.Sum(info => Math.Max(1, info.Control.Width)) + (controlsByPosition.Count - 1) * spacing;
    }

    /// <summary>
    /// Keeps the top and bottom padding, clamps left and right to 0–2000, and assigns only when the
    /// value changes.
    /// </summary>
    private static void ApplyTitleLabelPadding(Label titleLabel, int rightPadding, int leftPadding = 0)
    {
        var currentPadding = titleLabel.Padding;
        var safeLeft = Math.Clamp(leftPadding, 0, 2000);
        var safeRight = Math.Clamp(rightPadding, 0, 2000);
        var newPadding = new Padding(safeLeft, currentPadding.Top, safeRight, currentPadding.Bottom);
        if (!currentPadding.Equals(newPadding))
        {
            titleLabel.Padding = newPadding;
        }
    }

    /// <summary>
    /// Lazy, depth-first, parent before children; it does not descend into UserControls or the
    /// input-control types.
    /// </summary>
    private static IEnumerable<Control> EnumerateDescendants(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;

            if (child is UserControl or
                TextBoxBase or
                ComboBox or
                Button or
                CheckBox or
                NumericUpDown or
                DateTimePicker)
            {
                continue;
            }

            foreach (var descendant in EnumerateDescendants(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Adds the offset of each parent up to the section; if the section is not an ancestor, every
    /// parent's offset is added.
    /// </summary>
    private static Rectangle GetBoundsRelativeToSection(UserControl sectionControl, Control control)
    {
        var location = control.Location;
        var parent = control.Parent;
        while (parent is not null && !ReferenceEquals(parent, sectionControl))
        {
            location.Offset(parent.Left, parent.Top);
            parent = parent.Parent;
        }

        return new Rectangle(location, control.Size);
    }

    /// <summary>
    /// Converts section coordinates to coordinates in the control's own parent. Example: a parent
    /// at (10,5) and a target of (100,8) give a location of (90,3). Detached or disposed controls
    /// are skipped.
    /// </summary>
    private static void PlaceControl(UserControl sectionControl, Control control, int x, int y)
    {
        if (control.Parent is null || control.IsDisposed)
        {
            return;
        }

        var parentOrigin = control.Parent == sectionControl
            ? Point.Empty
            : GetBoundsRelativeToSection(sectionControl, control.Parent).Location;

        var target = new Point(x - parentOrigin.X, y - parentOrigin.Y);
        if (control.Location != target)
        {
            control.Location = target;
        }
    }

    private static void RemoveDeadPreferredWidthEntries()
    {
        // Takes a snapshot with ToList, since removing keys while enumerating the dictionary would
        // throw; callers hold SyncRoot.
        foreach (var key in PreferredWidths.Keys.Where(c => c.IsDisposed).ToList())
        {
            PreferredWidths.Remove(key);
        }
    }
}
