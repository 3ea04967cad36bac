/*
 * Keeps one tooltip state per section control and uses it to apply tooltip text and accessibility
 * text to the section and its child controls. Attach creates the state on first use and calls
 * ApplySection each time, so later calls reapply rather than stack. ApplySection clears earlier
 * tips, works out the section label and message, tags a title label, and then walks every
 * descendant to tag text-mode checkboxes, help and full-screen buttons, and image boxes. The state
 * disposes itself when its control is disposed, which unhooks the handlers it added and frees the
 * ToolTip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;

namespace CalteMex.UI;

/// <summary>
/// Applies CalteMex tooltip and help-badge conventions to the live WinForms control tree.
/// This keeps guided-entry help uniform without requiring every individual section component to wire tooltips independently.
/// </summary>
public static class SectionToolTipManager
{
    /// <summary>
    /// The table holds its keys weakly, so an entry lasts only as long as its control is reachable
    /// and never needs to be removed by hand.
    /// </summary>
    private static readonly ConditionalWeakTable<UserControl, SectionToolTipState> States = new();

    public static void Attach(UserControl sectionControl, string sectionKey, string displayName, int helpContextId)
    {
        ArgumentNullException.ThrowIfNull(sectionControl);
        // GetValue runs the factory only on the first Attach for a control. Later calls get the
        // same state, ToolTip and handler sets back.
        var state = States.GetValue(sectionControl, static control => new SectionToolTipState(control));
        state.ApplySection(sectionKey, displayName, helpContextId);
    }

    private sealed class SectionToolTipState : IDisposable
    {
        private readonly UserControl _sectionControl;
        private readonly ToolTip _toolTip;
        private bool _disposed;
        private readonly HashSet<Control> _richTooltipSuppressors = new();
        private readonly HashSet<Control> _titleTooltipSuppressors = new();

        public SectionToolTipState(UserControl sectionControl)
        {
            _sectionControl = sectionControl;
            // Delays are read once here and clamped to zero or more, so later delay changes only
            // apply to a newly created state.
            var settings = AppSettingsStore.Load();
            _toolTip = new ToolTip
            {
                AutoPopDelay = Math.Max(0, settings.hiddenSettings.TooltipAutoPopDelayMs),
                InitialDelay = Math.Max(0, settings.hiddenSettings.TooltipInitialDelayMs),
                ReshowDelay = Math.Max(0, settings.hiddenSettings.TooltipReshowDelayMs),
                ShowAlways = settings.hiddenSettings.TooltipShowAlways
            };
            // Settings are re-read at every popup, so a display-mode change takes effect without
            // re-attaching. The tip text is still set in every mode, but these floating tips only
            // pop up in Small mode; Large mode shows the sections' rich tooltips instead.
            _toolTip.Popup += static (_, e) =>
            {
                if (AppSettingsStore.Load().Tooltip.DisplayMode != SectionToolTipDisplayMode.Small)
                {
                    e.Cancel = true;
                }
            };
            // This ties cleanup to the control's own lifetime.
            _sectionControl.Disposed += SectionControl_Disposed;
        }

        public void ApplySection(string sectionKey, string displayName, int helpContextId)
        {
            // A disposed state ignores calls. It stays in the table, so a later Attach on the same
            // control does nothing.
            if (_disposed)
            {
                return;
            }

            // Tips from an earlier apply are cleared first, so controls that no longer match lose
            // their old text. AccessibleDescription values set earlier are not reset.
            _toolTip.RemoveAll();

            var settings = AppSettingsStore.Load();
            // For example, a blank displayName with sectionKey "SpecimenDetails" gives "Specimen
            // Details".
            var sectionLabel = string.IsNullOrWhiteSpace(displayName) ? HumanizeSectionKey(sectionKey) : displayName.Trim();
            var sectionTooltip = ResolveFieldTooltip(settings.Tooltip, sectionKey, sectionLabel);

            _sectionControl.AccessibleName = sectionLabel;
            _sectionControl.AccessibleDescription = sectionTooltip;

            var sectionTitle = FindSectionTitle(_sectionControl);
            if (sectionTitle is not null)
            {
                sectionTitle.AccessibleName = sectionLabel + " section title";
                sectionTitle.AccessibleDescription = sectionTooltip;
            }

            if (sectionTitle is not null && !string.IsNullOrWhiteSpace(sectionTooltip))
            {
                _toolTip.SetToolTip(sectionTitle, ToolTipTextFormatter.Wrap(sectionTooltip, 72));
                // Add returns false when the title is already tracked, which keeps a repeated
                // ApplySection from subscribing the handler twice.
                if (_titleTooltipSuppressors.Add(sectionTitle))
                {
                    sectionTitle.MouseEnter += SectionTitle_MouseEnter;
                }
            }

            foreach (var descendant in EnumerateDescendants(_sectionControl))
            {
                ApplyToDescendant(descendant, sectionLabel);
            }
        }

        private void ApplyToDescendant(Control control, string sectionLabel)
        {
            // AccessibleName may be null, and Concat treats that as empty. The marker is Name,
            // AccessibleName and Text joined by spaces, and the substring tests below search it.
            var controlKey = control.Name ?? string.Empty;
            var labelText = control.Text?.Trim() ?? string.Empty;
            var marker = string.Concat(controlKey, " ", control.AccessibleName, " ", labelText);

            // Checks run in order and the first match returns. A control that matches none keeps
            // no tip.
            if (control is CheckBox checkBox
                && (marker.Contains("TextMode", StringComparison.OrdinalIgnoreCase)
                    || labelText.Contains("Text mode", StringComparison.OrdinalIgnoreCase)))
            {
                var tooltip = "Switch between controlled dropdown values and free-text entry. Prefer controlled values when an appropriate choice exists.";
                checkBox.AccessibleDescription = tooltip;
                _toolTip.SetToolTip(checkBox, ToolTipTextFormatter.Wrap(tooltip, 72));
                // These checkboxes close any active rich tooltip on mouse enter and are the
                // controls the title's handler hides tips on.
                if (_richTooltipSuppressors.Add(checkBox))
                {
                    checkBox.MouseEnter += HideRichTooltip;
                }
                return;
            }

            if (control is Button button)
            {
                // The "?" test is an exact match on the trimmed text. The marker tests are
                // case-insensitive substring matches.
                if (labelText == "?" || marker.Contains("ContextualHelp", StringComparison.OrdinalIgnoreCase) || marker.Contains("HelpBadge", StringComparison.OrdinalIgnoreCase))
                {
                    var helpTooltip = "Open detailed CalteMex Help for " + sectionLabel + ".";
                    button.AccessibleDescription = helpTooltip;
                    _toolTip.SetToolTip(button, ToolTipTextFormatter.Wrap(helpTooltip, 72));
                    return;
                }

                // The two glyphs are compared exactly against the trimmed button text.
                if (marker.Contains("Fullscreen", StringComparison.OrdinalIgnoreCase) || labelText == "⛶" || labelText == "❐")
                {
                    var fullscreenTooltip = "Open or close the full-screen view for " + sectionLabel + ".";
                    button.AccessibleDescription = fullscreenTooltip;
                    _toolTip.SetToolTip(button, ToolTipTextFormatter.Wrap(fullscreenTooltip, 72));
                    return;
                }
            }

            // "Map" is a substring test, so any name or text containing it in any case qualifies.
            if (control is PictureBox pictureBox
                && (pictureBox.Cursor == Cursors.Hand
                    || marker.Contains("Image", StringComparison.OrdinalIgnoreCase)
                    || marker.Contains("Map", StringComparison.OrdinalIgnoreCase)))
            {
                var imageTooltip = "Preview for " + sectionLabel + ". Click to open or edit it when available.";
                pictureBox.AccessibleDescription = imageTooltip;
                _toolTip.SetToolTip(pictureBox, ToolTipTextFormatter.Wrap(imageTooltip, 72));
                return;
            }
        }

        private static void HideRichTooltip(object? sender, EventArgs e)
        {
            RichToolTip.HideAnyActive();
        }

        /// <summary>
        /// Entering the title hides the floating tips shown for the tracked text-mode checkboxes.
        /// Disposed ones are skipped.
        /// </summary>
        private void SectionTitle_MouseEnter(object? sender, EventArgs e)
        {
            foreach (var suppressor in _richTooltipSuppressors)
            {
                if (!suppressor.IsDisposed)
                {
                    _toolTip.Hide(suppressor);
                }
            }
        }

        /// <summary>
        /// A blank key, a missing key or a blank message all fall through to the generic sentence,
        /// so the result is never empty.
        /// </summary>
        private static string ResolveFieldTooltip(TooltipSettings tooltip, string? fieldKey, string baseLabel)
        {
            if (!string.IsNullOrWhiteSpace(fieldKey)
                && tooltip.SmallMessages.TryGetValue(fieldKey, out var small)
                && !string.IsNullOrWhiteSpace(small))
            {
                return small.Trim();
            }

            return "Enter and review the information for " + baseLabel + ". Use the contextual Help button for detailed guidance and examples.";
        }

        private static Label? FindSectionTitle(Control root)
        {
            // Each type from the runtime type upward is checked, because GetField on a derived
            // type does not return private fields declared on its base types. A field that is null
            // or not a Label moves the search up one level.
            for (Type? current = root.GetType(); current is not null; current = current.BaseType)
            {
                if (current.GetField("SectionTitle", System.Reflection.BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(root) is Label existing)
                {
                    return existing;
                }
            }

            // As a fallback, the topmost visible label with non-blank text wins, and a larger font
            // breaks ties. Top is measured within each label's own parent, so labels in different
            // containers are compared by local position. The result is null when no label
            // qualifies.
            return EnumerateDescendants(root)
                .OfType<Label>()
                .Where(label => label.Visible && !string.IsNullOrWhiteSpace(label.Text))
                .OrderBy(label => label.Top)
                .ThenByDescending(label => label.Font.Size)
                .FirstOrDefault();
        }

        /// <summary>
        /// A recursive, lazy, depth-first walk that yields each child before its own descendants.
        /// </summary>
        private static IEnumerable<Control> EnumerateDescendants(Control parent)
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
        /// A space goes before an uppercase letter only when the previous character is not
        /// uppercase. "siteGPSData" becomes "site GPSData", because 'G' follows 'e' but 'D' follows
        /// 'S'.
        /// </summary>
        private static string HumanizeSectionKey(string sectionKey)
        {
            if (string.IsNullOrWhiteSpace(sectionKey))
            {
                return "CalteMex section";
            }

            var builder = new StringBuilder(sectionKey.Length + 8);
            for (var i = 0; i < sectionKey.Length; i++)
            {
                var character = sectionKey[i];
                if (i > 0 && char.IsUpper(character) && !char.IsUpper(sectionKey[i - 1]))
                {
                    builder.Append(' ');
                }

                builder.Append(character);
            }

            return builder.ToString();
        }

        private void SectionControl_Disposed(object? sender, EventArgs e)
        {
            Dispose();
        }

        /// <summary>
        /// Repeated calls return early. Handlers come off controls that are still alive, both sets
        /// are emptied, and then the ToolTip is disposed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Unhooking stops a later Disposed event on this control from running cleanup again.
            _sectionControl.Disposed -= SectionControl_Disposed;
            foreach (var suppressor in _richTooltipSuppressors)
            {
                if (!suppressor.IsDisposed)
                {
                    suppressor.MouseEnter -= HideRichTooltip;
                }
            }

            _richTooltipSuppressors.Clear();
            foreach (var suppressor in _titleTooltipSuppressors)
            {
                if (!suppressor.IsDisposed)
                {
                    suppressor.MouseEnter -= SectionTitle_MouseEnter;
                }
            }

            _titleTooltipSuppressors.Clear();
            _toolTip.Dispose();
        }
    }
}
