/*
 * Watches the open WinForms windows from the application's Idle event and gives each top-level
 * window, once, a way to open contextual HTML Help for its help context ID. For each window it
 * first assigns a help context to each usable menu or tool strip. It then places one Help target
 * by trying, in order: the caption Help button on fixed dialogs, an existing Help button in the
 * bottom command-button row, a new button beside that row, a "?" item on the topmost strip, and
 * finally a free spot in the client area. Other Help buttons with the same context are hidden so
 * only the chosen one shows. Placed buttons are re-positioned from Shown, resize and Layout
 * events, and each is guarded by a local flag so moving the button cannot re-enter its own
 * positioning.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using CalteMex.Help.WinForms;

namespace CalteMex.UI;

/// <summary>
/// Adds menu/toolbar Help targets and form-level F1 fallbacks without changing
/// each WinForms host.  Existing controls are used whenever they already exist,
/// and every explicit or calculated mapping lives in this shared UI component.
/// </summary>
public static class FormMenuHelpBadgeManager
{
    /// <summary>
    /// Set by Start and cleared by Stop so the Idle handler is subscribed at most once; a second
    /// Start does nothing rather than adding a duplicate subscription.
    /// </summary>
    private static bool _started;
    /// <summary>
    /// Re-entrancy guard for ScanOpenForms: if attaching to a form causes Idle to be raised again
    /// before the scan finishes, the nested call returns at once.
    /// </summary>
    private static bool _scanning;
    /// <summary>
    /// Records which forms have already been processed. Keys are held weakly, so a closed and
    /// collected form drops out without an explicit removal, and a form is attached only once
    /// however many Idle events follow.
    /// </summary>
    private static readonly ConditionalWeakTable<Form, object> AttachedForms = new();
    /// <summary>
    /// Shared placeholder value for AttachedForms; only the presence of the key is used.
    /// </summary>
    private static readonly object AttachedMarker = new();
    /// <summary>
    /// Name given to every Help button or strip item this class creates; it is used to find an
    /// earlier one for reuse or removal, and to keep such buttons out of the occupied-area and
    /// hiding passes.
    /// </summary>
    private const string StandardFormHelpButtonName = "CalteMexFormContextualHelpButton";
    /// <summary>
    /// Pixel spacing for the client-area fallback: distance kept from the right and top edges,
    /// below top-docked strips, and around other controls.
    /// </summary>
    private const int ClientHelpRightMargin = 8;
    private const int ClientHelpTopMargin = 8;
    private const int ClientHelpGapBelowTopStrip = 6;
    private const int ClientHelpCollisionGap = 6;
    /// <summary>
    /// Horizontal gap between the command row's outer button and a Help button placed beside it.
    /// </summary>
    private const int CommandRowHelpGap = 6;
    /// <summary>
    /// Buttons whose vertical centres differ from the anchor button's centre by at most this many
    /// pixels count as one row; for an anchor centred at y=300, buttons centred from 290 to 310
    /// qualify.
    /// </summary>
    private const int CommandRowVerticalTolerance = 10;

    /// <summary>
    /// Help context ID plus a readable description for one tool strip.
    /// </summary>
    private readonly record struct MenuHelpEntry(int ContextId, string Description);

    /// <summary>
    /// A bottom command bar: the container that holds it and its buttons, ordered left to right.
    /// </summary>
    private readonly record struct CommandRow(Control Parent, Button[] Buttons);

    /// <summary>
    /// Hand-picked help contexts for specific strips, keyed as the form's type name, a slash, and
    /// the field holding the strip, compared ordinally, so "MainForm/_menu" matches only that exact
    /// casing. Strips without an entry keep the context already resolved for them.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, MenuHelpEntry> ExplicitMappings =
        new Dictionary<string, MenuHelpEntry>(StringComparer.Ordinal)
        {
            ["MainForm/_menu"] = new(HelpContextIds.MenuCommandReference, "the CalteMex main menu"),
            ["DropdownManagerForm/_siteTool"] = new(HelpContextIds.DropdownManager, "site dropdown management"),
            ["DropdownManagerForm/_leftTool"] = new(HelpContextIds.AddingRenamingAndDeletingLists, "dropdown lists"),
            ["DropdownManagerForm/_tool"] = new(HelpContextIds.AddingAndEditingSimpleValues, "dropdown values"),
            ["GeologyManagerForm/_profileTool"] = new(HelpContextIds.CreatingRenamingDescribingAndDeletingProfiles, "geology profiles"),
            ["GeologyManagerForm/_recordTool"] = new(HelpContextIds.AddingEditingDuplicatingAndReorderingRecords, "geological records"),
            ["ExhibitionManagerForm/_leftToolbar"] = new(HelpContextIds.CreatingDuplicatingDeletingAndOrderingExhibitions, "exhibition list commands"),
            ["ExhibitionManagerForm/_topToolbar"] = new(HelpContextIds.ExhibitionDetails, "exhibition details and saving"),
            ["TaxonomyManagerForm/_menu"] = new(HelpContextIds.OpeningTaxonomyManager, "Taxonomy Manager menus"),
            ["TaxonomyManagerForm/_toolbar"] = new(HelpContextIds.OpeningTaxonomyManager, "Taxonomy Manager commands and search")
        };

    /// <summary>
    /// Subscribes the scan to Application.Idle, so new forms are picked up on the UI thread once
    /// the message queue goes idle.
    /// </summary>
    public static void Start()
    {
        if (_started)
        {
            return;
        }

        Application.Idle += ScanOpenForms;
        _started = true;
    }

    /// <summary>
    /// Unsubscribes the scan; forms already attached keep their buttons and handlers.
    /// </summary>
    public static void Stop()
    {
        if (!_started)
        {
            return;
        }

        Application.Idle -= ScanOpenForms;
        _started = false;
    }

    /// <summary>
    /// Runs on every Idle event. It snapshots the open forms with ToArray because attaching can
    /// change Application.OpenForms while it is enumerated. Disposed forms and the Help system's
    /// own windows are skipped, and each form not yet in AttachedForms is attached; a form is
    /// recorded only after AttachToForm returns.
    /// </summary>
    private static void ScanOpenForms(object? sender, EventArgs e)
    {
        if (_scanning)
        {
            return;
        }

        try
        {
            _scanning = true;
            foreach (var form in Application.OpenForms.Cast<Form>()
                .Where(static form => !form.IsDisposed && !IsContextHelpForm(form))
                .ToArray())
            {
                if (!AttachedForms.TryGetValue(form, out _))
                {
                    AttachToForm(form);
                    AttachedForms.Add(form, AttachedMarker);
                }
            }
        }
        finally
        {
            // Cleared in finally so an exception during one scan does not block every later scan.
            _scanning = false;
        }
    }

    /// <summary>
    /// Treats any form whose type lives under the CalteMex.Help. namespace as part of the Help
    /// viewer itself; a type with no namespace yields null and is not excluded.
    /// </summary>
    private static bool IsContextHelpForm(Form form)
        => form.GetType().Namespace?.StartsWith("CalteMex.Help.", StringComparison.Ordinal) == true;

    /// <summary>
    /// Chooses and installs the Help target for one form. The order matters: strip contexts are
    /// assigned before the form's context is read, stale badges are removed before any new one is
    /// added, and each placement strategy is tried only when the previous one declined. When the
    /// form's context ID equals 1000 it stops after the strip contexts and adds no visible Help
    /// target.
    /// </summary>
    private static void AttachToForm(Form form)
    {
        // A form opts out by setting its Tag to this exact string.
        if (string.Equals(form.Tag?.ToString(), "CalteMex.NoFormHelpBadge", StringComparison.Ordinal))
        {
            return;
        }

        // MDI children and forms embedded as controls are not given their own Help target.
        if (!form.TopLevel)
        {
            return;
        }

        // Collects menu and tool strips anywhere in the form, excluding status strips, context
        // menus and disposed strips; the array is reused for badge removal and for the strip
        // fallback.
        var toolStrips = AllControls(form)
            .OfType<ToolStrip>()
            .Where(static toolStrip => CanUseForToolStrip(toolStrip))
            .ToArray();

        foreach (var toolStrip in toolStrips)
        {
            EnsureExplicitMapping(form, toolStrip);
        }

        int contextId = HtmlHelpService.GetContextId(form, form);
        if (contextId == 1000)
        {
            return;
        }

        // Removes strip items carrying the badge or standard Help names before a target is chosen,
        // so the strip fallback below cannot leave a second one.
        RemoveExistingBadges(toolStrips);

        // Fixed dialogs without minimize or maximize boxes can show the caption Help button, so
        // they get that instead of an in-window button, and other same-context Help buttons are
        // hidden.
        if (ShouldUseClientAreaHelp(form))
        {
            RemoveOtherHelpButtons(form, contextId, null);
            EnsureFormHelpFallback(form, contextId);
            return;
        }

        // An existing Help button in the command row is reused and stays visible; all other
        // same-context Help buttons are hidden.
        if (TryReuseCommandRowHelp(form, contextId, out var reusedHelp))
        {
            RemoveOtherHelpButtons(form, contextId, reusedHelp);
            return;
        }

        // Falls through a chain: a new button beside the command row, then a "?" item on the
        // topmost strip, then a button in free client space. The strip fallback returns before the
        // client-area one, so a form with strips never gets both.
        RemoveOtherHelpButtons(form, contextId, null);
        if (!EnsureSingleFormHelpButton(form, contextId))
        {
            if (toolStrips.Length != 0)
            {
                AddToolStripHelpButton(form, toolStrips);
                return;
            }

            EnsureStandardClientAreaHelp(form, contextId);
        }
    }

    /// <summary>
    /// All conditions must hold: a top-level, non-MDI window with a control box and a border, and
    /// neither minimize nor maximize box. WinForms shows a form's HelpButton in the caption only
    /// when both boxes are off, which is why those two are required.
    /// </summary>
    private static bool ShouldUseClientAreaHelp(Form form)
    {
        return form.TopLevel
            && form.MdiParent is null
            && !form.IsMdiContainer
            && form.ControlBox
            && form.FormBorderStyle != FormBorderStyle.None
            && !form.MinimizeBox
            && !form.MaximizeBox;
    }

    /// <summary>
    /// Deletes and disposes strip items named as the contextual menu badge or the standard Help
    /// button; each item list is copied with ToArray so the collection is not changed while
    /// enumerated.
    /// </summary>
    private static void RemoveExistingBadges(IEnumerable<ToolStrip> toolStrips)
    {
        foreach (var toolStrip in toolStrips)
        {
            foreach (var item in toolStrip.Items.Cast<ToolStripItem>()
                .Where(static item => string.Equals(item.Name, "CalteMexContextualMenuHelpBadge", StringComparison.Ordinal)
                    || string.Equals(item.Name, StandardFormHelpButtonName, StringComparison.Ordinal))
                .ToArray())
            {
                toolStrip.Items.Remove(item);
                item.Dispose();
            }
        }
    }

    /// <summary>
    /// Adds a right-aligned "?" item to one strip. The strip with the highest top edge in the
    /// form's client area wins, and on a tie a MenuStrip beats other strips, so a menu bar above a
    /// toolbar takes the item. A MenuStrip gets a menu item and any other strip a button, matching
    /// each strip's own item type.
    /// </summary>
    private static void AddToolStripHelpButton(Form form, IReadOnlyCollection<ToolStrip> toolStrips)
    {
        var toolStrip = toolStrips
            .OrderBy(strip => GetStripTop(form, strip))
            .ThenBy(static strip => strip is MenuStrip ? 0 : 1)
            .First();

        ToolStripItem help = toolStrip is MenuStrip
            ? new ToolStripMenuItem()
            : new ToolStripButton();
        help.Name = StandardFormHelpButtonName;
        help.Text = "?";
        help.Alignment = ToolStripItemAlignment.Right;
        help.AutoSize = true;
        help.AutoToolTip = false;
        help.DisplayStyle = ToolStripItemDisplayStyle.Text;
        help.Margin = new Padding(3, 0, 6, 0);
        // Never moves into the overflow menu, so the item stays visible when the strip is narrow.
        help.Overflow = ToolStripItemOverflow.Never;
        help.TextAlign = ContentAlignment.MiddleCenter;

        // The main form's menu bar points at the menu command reference; any other strip uses the
        // form's own context, read once here and captured by the click handler.
        bool isMainMenu = string.Equals(form.GetType().Name, "MainForm", StringComparison.Ordinal) && toolStrip is MenuStrip;
        int helpContextId = isMainMenu ? HelpContextIds.MenuCommandReference : HtmlHelpService.GetContextId(form, form);
        help.ToolTipText = ToolTipTextFormatter.Wrap(
            isMainMenu
                ? "Main menu command reference — what each menu item does and why it is included in CalteMex"
                : $"Help for {DescribeForm(form)} (F1)",
            72);
        help.AccessibleName = isMainMenu ? "CalteMex main menu help" : $"Help for {DescribeForm(form)}";
        help.AccessibleDescription = isMainMenu
            ? "Opens the CalteMex menu and submenu command reference."
            : "Opens contextual CalteMex Help for this window.";
        // Opens help only while the form is still alive.
        help.Click += (_, _) =>
        {
            if (!form.IsDisposed)
                HtmlHelpService.ShowContext(form, helpContextId);
        };
        toolStrip.Items.Add(help);
    }

    /// <summary>
    /// Returns the strip's top edge in the form's client coordinates by going through screen
    /// coordinates, which works for strips nested in panels; if the conversion throws, it falls
    /// back to the top relative to the strip's own parent.
    /// </summary>
    private static int GetStripTop(Form form, Control control)
    {
        try
        {
            var screen = control.RectangleToScreen(control.ClientRectangle);
            return form.RectangleToClient(screen).Top;
        }
        catch
        {
            return control.Top;
        }
    }

    /// <summary>
    /// Turns on the caption Help button and gives the form this context. The handler cancels the
    /// event so the default context-help mode does not start, then opens help for the context read
    /// from the form at click time.
    /// </summary>
    private static void EnsureFormHelpFallback(Form form, int contextId)
    {
        form.HelpButton = true;
        HtmlHelpService.SetContext(form, contextId);
        form.HelpButtonClicked += (_, e) =>
        {
            e.Cancel = true;
            if (!form.IsDisposed)
                HtmlHelpService.ShowContext(form, HtmlHelpService.GetContextId(form, form));
        };
    }

    /// <summary>
    /// Adopts an existing Help button instead of creating one. It must be visible, look like a Help
    /// button, not belong to a tab page, user control or tab help root, carry the form's context,
    /// and share a parent with the command row. On success it is restyled, given a tooltip and
    /// accessible text, and placed after the row; the out parameter then names it so the caller
    /// keeps it visible.
    /// </summary>
    private static bool TryReuseCommandRowHelp(Form form, int contextId, out Button? reusedHelp)
    {
        reusedHelp = null;

        // Prefer an existing plain Help button in the same command bar.  Help
        // buttons hosted in tab pages, user controls or tab help roots remain
        // separate and are never adopted.
        var commandRow = TryGetCommandRow(form);
        if (commandRow is null)
        {
            return false;
        }

        // Sorting on a bool descending puts buttons in the row's own container first, so
        // FirstOrDefault prefers them over matching buttons elsewhere.
        var help = AllControls(form)
            .OfType<Button>()
            .Where(button => !button.IsDisposed
                && button.Visible
                && IsStandardHelpButton(button)
                && !IsAuxiliaryToolButton(button)
                && HtmlHelpService.GetContextId(form, button) == contextId)
            .OrderByDescending(button => button.Parent == commandRow.Value.Parent)
            .FirstOrDefault();

        // A match outside the row's container is not adopted, even when its context is right.
        if (help is null || help.Parent != commandRow.Value.Parent)
        {
            return false;
        }

        var buttonParent = commandRow.Value.Parent;
        var rowButtons = commandRow.Value.Buttons;

        UserControlHeaderButtonStyleManager.Apply(help);
        help.AutoSize = false;
        help.Size = UserControlHeaderButtonStyleManager.StandardSize;
        help.TabStop = false;
        help.AccessibleName = $"Help for {DescribeForm(form)}";
        help.AccessibleDescription = "Opens contextual CalteMex Help for this window.";
        HtmlHelpService.SetContext(help, contextId);

        // The tooltip is not owned by a container, so it is disposed when the form closes.
        var toolTip = new ToolTip();
        toolTip.SetToolTip(help, ToolTipTextFormatter.Wrap($"Help for {DescribeForm(form)} (F1)", 72));
        form.FormClosed += (_, _) => toolTip.Dispose();

        // A flow layout owns this button's position completely, so no
        // resize/layout handlers are attached; re-adding the existing control
        // moves it to the end of the flow, after all other buttons.
        if (buttonParent is FlowLayoutPanel existingFlow)
        {
            existingFlow.SuspendLayout();
            try
            {
                existingFlow.Controls.Remove(help);
                existingFlow.Controls.Add(help);
                // Keeps at least 6 px of left margin so the button does not touch the previous one
                // in the flow.
                help.Margin = new Padding(
                    Math.Max(6, help.Margin.Left),
                    help.Margin.Top,
                    help.Margin.Right,
                    help.Margin.Bottom);
            }
            finally
            {
                existingFlow.ResumeLayout(performLayout: true);
            }
            help.Visible = true;
            reusedHelp = help;
            return true;
        }

        // A table layout keeps the button in its own cell; it is only made visible.
        if (buttonParent is TableLayoutPanel)
        {
            help.Visible = true;
            reusedHelp = help;
            return true;
        }

        // Shared by PositionHelp calls: setting Location and BringToFront raise Layout on the
        // parent, which calls PositionHelp again, and this flag makes that nested call return.
        bool positioning = false;
        // If neither side of the row has room, the method returns false so the caller can try a
        // new button; the styling and context already applied stay on the button.
        if (!TryGetCommandRowHelpPosition(buttonParent, help, rowButtons, out var helpLocation))
        {
            return false;
        }

        help.Anchor = AnchorStyles.None;
        help.Location = helpLocation;
        help.Visible = true;
        help.BringToFront();

        // Recomputes the slot from the row buttons' current bounds; unlike the new-button path, a
        // failed recomputation leaves the button where it was instead of hiding it.
        void PositionHelp()
        {
            if (positioning || help.IsDisposed || form.IsDisposed || buttonParent.IsDisposed)
                return;

            try
            {
                positioning = true;
                if (TryGetCommandRowHelpPosition(buttonParent, help, rowButtons, out Point location))
                {
                    help.Location = location;
                    help.Visible = true;
                    help.BringToFront();
                }
            }
            finally
            {
                positioning = false;
            }
        }

        // Repositions after the form is shown and whenever the form or the row's container is
        // resized or laid out, since anchoring and docking can move the row buttons.
        form.Shown += (_, _) => PositionHelp();
        form.ClientSizeChanged += (_, _) => PositionHelp();
        form.Layout += (_, _) => PositionHelp();
        buttonParent.SizeChanged += (_, _) => PositionHelp();
        buttonParent.Layout += (_, _) => PositionHelp();
        reusedHelp = help;
        return true;
    }

    /// <summary>
    /// Creates a new Help button next to the command row, only in containers without their own
    /// layout engine. It is added before positioning because PositionHelp needs its size; if no
    /// slot fits on either side, it and its tooltip are removed and disposed, and false sends the
    /// caller on. Later, a failed reposition hides the button until room returns.
    /// </summary>
    private static bool EnsureSingleFormHelpButton(Form form, int contextId)
    {
        var commandRow = TryGetCommandRow(form);
        if (commandRow is null)
        {
            return false;
        }

        var parent = commandRow.Value.Parent;
        var rowButtons = commandRow.Value.Buttons;

        if (parent is TableLayoutPanel || parent is FlowLayoutPanel)
        {
            // Container-managed command rows are left alone; adding controls to
            // them directly would disturb their layout.
            return false;
        }

        var help = UserControlHeaderButtonStyleManager.CreateContextualHelpButton(
            StandardFormHelpButtonName,
            $"Help for {DescribeForm(form)}");
        help.TabStop = false;
        help.Anchor = AnchorStyles.None;
        help.AccessibleDescription = "Opens contextual CalteMex Help for this window.";
        HtmlHelpService.SetContext(help, contextId);

        var toolTip = new ToolTip();
        toolTip.SetToolTip(help, ToolTipTextFormatter.Wrap($"Help for {DescribeForm(form)} (F1)", 72));

        // The context is read from the form on each click, so a later change to the form's context
        // is followed.
        help.Click += (_, _) =>
        {
            if (!form.IsDisposed)
                HtmlHelpService.ShowContext(form, HtmlHelpService.GetContextId(form, form));
        };
        parent.Controls.Add(help);

        // Set by PositionHelp and read right after the first call to decide whether the button is
        // kept.
        bool hasValidPosition = false;
        bool positioning = false;
        void PositionHelp()
        {
            if (positioning || help.IsDisposed || form.IsDisposed || parent.IsDisposed)
                return;

            try
            {
                positioning = true;
                if (TryGetCommandRowHelpPosition(parent, help, rowButtons, out Point helpLocation))
                {
                    help.Location = helpLocation;
                    help.Visible = true;
                    help.BringToFront();
                    hasValidPosition = true;
                }
                else
                {
                    help.Visible = false;
                    hasValidPosition = false;
                }
            }
            finally
            {
                positioning = false;
            }
        }

        PositionHelp();
        if (!hasValidPosition)
        {
            parent.Controls.Remove(help);
            help.Dispose();
            toolTip.Dispose();
            return false;
        }

        form.Shown += (_, _) => PositionHelp();
        form.ClientSizeChanged += (_, _) => PositionHelp();
        form.Layout += (_, _) => PositionHelp();
        parent.SizeChanged += (_, _) => PositionHelp();
        parent.Layout += (_, _) => PositionHelp();
        form.FormClosed += (_, _) => toolTip.Dispose();
        return true;
    }

    /// <summary>
    /// Finds the form's main command bar. Candidates are visible buttons with a nonzero size in
    /// form coordinates that are neither Help nor hosted-tool buttons. Only rows containing an
    /// acceptance, cancel or command-verb button count; each such anchor gathers the buttons in its
    /// container whose centres lie within the row tolerance, and the highest-scoring row wins.
    /// Returns null when no anchor exists.
    /// </summary>
    private static CommandRow? TryGetCommandRow(Form form)
    {
        var candidates = AllControls(form)
            .OfType<Button>()
            .Where(static button => !button.IsDisposed
                && button.Visible
                && !IsStandardHelpButton(button)
                && !IsAuxiliaryToolButton(button)
                && button.Parent is not null)
            .Select(button => (Button: button, Bounds: TryGetClientBounds(form, button, out var bounds) ? bounds : Rectangle.Empty))
            .Where(static item => item.Bounds.Width > 0 && item.Bounds.Height > 0)
            .ToArray();

        if (candidates.Length == 0)
        {
            return null;
        }

        var anchors = candidates
            .Where(item => IsAcceptanceOrCancelButton(form, item.Button, item.Bounds))
            .ToArray();

        if (anchors.Length == 0)
        {
            return null;
        }

        CommandRow? best = null;
        int bestScore = int.MinValue;
        foreach (var anchor in anchors)
        {
            var parent = anchor.Button.Parent;
            if (parent is null || parent.IsDisposed)
            {
                continue;
            }

            int anchorCenterY = anchor.Bounds.Top + anchor.Bounds.Height / 2;
            var sameRow = candidates
                .Where(item => item.Button.Parent == parent
                    && Math.Abs((item.Bounds.Top + item.Bounds.Height / 2) - anchorCenterY) <= CommandRowVerticalTolerance)
                .OrderBy(static item => item.Bounds.Left)
                .Select(static item => item.Button)
                .ToArray();
            if (sameRow.Length == 0)
            {
                continue;
            }

            // The row's extent is the union of its buttons' form-client bounds, used to judge how
            // near it is to the bottom edge.
            var span = Rectangle.Empty;
            foreach (var button in sameRow)
            {
                if (TryGetClientBounds(form, button, out var bounds))
                {
                    span = span.IsEmpty ? bounds : Rectangle.Union(span, bounds);
                }
            }
            if (span.IsEmpty)
            {
                continue;
            }

            // The score favours longer rows, rows near the bottom and rows further right. Example:
            // three buttons whose span ends 10 px above the client bottom and starts at x=200
            // score 240 - 30 + 50 = 260; a Close or Cancel button adds 300, any DialogResult adds
            // 180 and a bottom-docked container adds 220, giving 960 with all three.
            int distanceFromBottom = Math.Max(0, form.ClientSize.Height - span.Bottom);
            int score = (sameRow.Length * 80) - (distanceFromBottom * 3) + (span.Left / 4);
            if (sameRow.Any(static item => IsCloseOrCancelButton(item)))
            {
                score += 300;
            }
            if (sameRow.Any(static item => item.DialogResult != DialogResult.None))
            {
                score += 180;
            }
            if (parent.Dock == DockStyle.Bottom)
            {
                score += 220;
            }

            // Strictly greater, so on equal scores the first anchor in control order keeps the
            // win.
            if (score > bestScore)
            {
                bestScore = score;
                best = new CommandRow(parent, sameRow);
            }
        }

        return best;
    }

    /// <summary>
    /// Decides whether a button can anchor a command row. A DialogResult, being the form's Accept
    /// or Cancel button, or a Close/Cancel/OK label qualifies outright. Otherwise its text or name
    /// must contain a command verb as a case-insensitive substring, so "btnSaveAll" matches "save",
    /// and it must also sit in a bottom-docked container or the lower band of the window.
    /// </summary>
    private static bool IsAcceptanceOrCancelButton(Form form, Button button, Rectangle bounds)
    {
        if (button.DialogResult != DialogResult.None || ReferenceEquals(form.AcceptButton, button) || ReferenceEquals(form.CancelButton, button) || IsCloseOrCancelButton(button))
        {
            return true;
        }

        string text = NormalizeButtonText(button.Text);
        string name = NormalizeButtonText(button.Name);
        bool commandVerb = new[] { "apply", "save", "refresh", "reset", "clear", "create", "update", "restore", "backup", "export", "print", "preview", "continue", "finish", "done", "select", "use", "validate", "retry", "next", "back", "previous" }
            .Any(word => text.Contains(word, StringComparison.OrdinalIgnoreCase) || name.Contains(word, StringComparison.OrdinalIgnoreCase));
        if (!commandVerb)
        {
            return false;
        }

        // A command button in a bottom-docked container belongs to the command bar.
        if (button.Parent?.Dock == DockStyle.Bottom)
        {
            return true;
        }

        // Otherwise the button must sit in the lower band of the window.
        int commandRowBand = Math.Max(72, Math.Min(150, form.ClientSize.Height / 3));
        return bounds.Bottom >= form.ClientSize.Height - commandRowBand;
    }

    /// <summary>
    /// Matches on text or name after removing mnemonic ampersands. Text must equal "ok" exactly, so
    /// "&amp;OK" matches but "Look" does not; a name only has to end in "ok", so "btnOk" matches.
    /// </summary>
    private static bool IsCloseOrCancelButton(Button button)
    {
        string text = NormalizeButtonText(button.Text);
        string name = NormalizeButtonText(button.Name);

        return text.Contains("close", StringComparison.OrdinalIgnoreCase)
            || text.Contains("cancel", StringComparison.OrdinalIgnoreCase)
            || text.Equals("ok", StringComparison.OrdinalIgnoreCase)
            || name.Contains("close", StringComparison.OrdinalIgnoreCase)
            || name.Contains("cancel", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith("ok", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes "&amp;" mnemonic markers and surrounding spaces; null becomes empty.
    /// </summary>
    private static string NormalizeButtonText(string value)
        => (value ?? string.Empty).Replace("&", string.Empty, StringComparison.Ordinal).Trim();

    /// <summary>
    /// Finds a slot beside the row in the parent's coordinates. The button is vertically centred on
    /// the union of row buttons still visible in that parent, clamped inside the parent, and tried
    /// first just right of the row, then just left. Example: row top 10 and height 30 with a 24 px
    /// high button give y = 10 + (30 - 24) / 2 = 13.
    /// </summary>
    private static bool TryGetCommandRowHelpPosition(Control parent, Control help, IReadOnlyCollection<Button> rowButtons, out Point location)
    {
        var buttons = rowButtons.Where(button => !button.IsDisposed && button.Visible && ReferenceEquals(button.Parent, parent)).ToArray();
        if (buttons.Length == 0)
        {
            location = Point.Empty;
            return false;
        }

        var anchor = buttons.Select(static button => button.Bounds).Aggregate(static (left, right) => Rectangle.Union(left, right));
        int y = Math.Clamp(anchor.Top + (anchor.Height - help.Height) / 2, 0, Math.Max(0, parent.ClientSize.Height - help.Height));
        int xRight = anchor.Right + CommandRowHelpGap;
        var rightCandidate = new Rectangle(xRight, y, help.Width, help.Height);

        if (IsInSameNativeParent(parent, help, buttons, rightCandidate))
        {
            location = rightCandidate.Location;
            return true;
        }

        int xLeft = anchor.Left - help.Width - CommandRowHelpGap;
        var leftCandidate = new Rectangle(xLeft, y, help.Width, help.Height);
        if (IsInSameNativeParent(parent, help, buttons, leftCandidate))
        {
            location = leftCandidate.Location;
            return true;
        }

        location = Point.Empty;
        return false;
    }

    /// <summary>
    /// Accepts a rectangle only if it lies wholly within the parent's client area and overlaps no
    /// other visible sibling, each sibling grown by 3 px on every side; the Help button itself and
    /// the row's buttons are ignored.
    /// </summary>
    private static bool IsInSameNativeParent(Control parent, Control help, IReadOnlyCollection<Button> rowButtons, Rectangle bounds)
    {
        var clientBounds = new Rectangle(Point.Empty, parent.ClientSize);
        if (!clientBounds.Contains(bounds))
        {
            return false;
        }

        foreach (Control sibling in parent.Controls)
        {
            if (ReferenceEquals(sibling, help) || sibling.IsDisposed || !sibling.Visible || rowButtons.Any(button => ReferenceEquals(button, sibling)))
            {
                continue;
            }

            var siblingBounds = sibling.Bounds;
            siblingBounds.Inflate(3, 3);
            if (siblingBounds.IntersectsWith(bounds))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Last resort: a Help button placed directly on the form in free client space, reusing any
    /// existing button with the standard name. It is anchored top-right and repositioned on show,
    /// resize and layout, each time searching the whole client area again.
    /// </summary>
    private static void EnsureStandardClientAreaHelp(Form form, int contextId)
    {
        Button? help = AllControls(form)
            .OfType<Button>()
            .FirstOrDefault(button => string.Equals(button.Name, StandardFormHelpButtonName, StringComparison.Ordinal));

        if (help is null)
        {
            help = UserControlHeaderButtonStyleManager.CreateContextualHelpButton(StandardFormHelpButtonName, $"Help for {DescribeForm(form)}");
            help.TabStop = false;
            help.AccessibleDescription = "Opens contextual CalteMex Help for this window.";
            form.Controls.Add(help);
        }

        help.Visible = true;
        help.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        HtmlHelpService.SetContext(help, contextId);

        var toolTip = new ToolTip();
        toolTip.SetToolTip(help, ToolTipTextFormatter.Wrap($"Help for {DescribeForm(form)} (F1)", 72));
        help.Click += (_, _) => { if (!form.IsDisposed) HtmlHelpService.ShowContext(form, HtmlHelpService.GetContextId(form, form)); };

        bool positioning = false;
        void PositionHelp()
        {
            if (positioning || help.IsDisposed || form.IsDisposed)
            {
                return;
            }

            try
            {
                positioning = true;
                var location = FindClientHelpLocation(form, help);
                // Location is assigned only when it changes, since each assignment raises another
                // layout pass.
                if (help.Location != location)
                {
                    help.Location = location;
                }
                help.BringToFront();
            }
            finally
            {
                positioning = false;
            }
        }

        PositionHelp();
        form.Shown += (_, _) => PositionHelp();
        form.ClientSizeChanged += (_, _) => PositionHelp();
        form.Layout += (_, _) => PositionHelp();
        form.FormClosed += (_, _) => toolTip.Dispose();
    }

    /// <summary>
    /// Picks the client-area spot in three passes: free space keeping a 6 px gap around other
    /// controls, then free space with no gap, then the spot with least overlap. The preferred spot
    /// is 8 px from the right edge at the minimum top from GetBottomDockedToolStripBottom. A client
    /// area no larger than the button returns the origin.
    /// </summary>
    private static Point FindClientHelpLocation(Form form, Control help)
    {
        int minTop = GetBottomDockedToolStripBottom(form, help);
        int maxLeft = Math.Max(0, form.ClientSize.Width - help.Width);
        int maxTop = Math.Max(0, form.ClientSize.Height - help.Height);
        int preferredLeft = Math.Clamp(form.ClientSize.Width - help.Width - ClientHelpRightMargin, 0, maxLeft);
        if (maxLeft == 0 && maxTop == 0)
        {
            return Point.Empty;
        }

        var occupied = GetClientOccupiedBounds(form, help, ClientHelpCollisionGap);
        if (TryFindClientHelpLocation(form, help, occupied, preferredLeft, minTop, maxLeft, maxTop, out var location))
        {
            return location;
        }

        var occupiedWithoutGap = GetClientOccupiedBounds(form, help, 0);
        if (TryFindClientHelpLocation(form, help, occupiedWithoutGap, preferredLeft, minTop, maxLeft, maxTop, out location))
        {
            return location;
        }

        return FindBestClientHelpFallback(form, help, occupiedWithoutGap, preferredLeft, minTop, maxLeft, maxTop);
    }

    /// <summary>
    /// Searches tops and lefts built from the edges, the margins and the sides of each occupied
    /// rectangle. Tops are tried nearest the preferred top first, smaller value breaking ties; for
    /// each top, lefts are tried rightmost first, and only rectangles crossing that band add lefts.
    /// The first candidate touching no occupied rectangle wins. Example: preferred top 30 and
    /// maxTop 200 order the base tops 30, 8, 4, 0, 200.
    /// </summary>
    private static bool TryFindClientHelpLocation(Form form, Control help, IReadOnlyCollection<Rectangle> occupied, int preferredLeft, int minTop, int maxLeft, int maxTop, out Point location)
    {
        int preferredTop = minTop;
        var topCandidates = new HashSet<int>
        {
            Math.Clamp(preferredTop, 0, maxTop),
            Math.Clamp(ClientHelpTopMargin, 0, maxTop),
            Math.Clamp(ClientHelpTopMargin / 2, 0, maxTop),
            0,
            maxTop
        };

        foreach (var rect in occupied)
        {
            topCandidates.Add(Math.Clamp(rect.Top - help.Height - ClientHelpCollisionGap, 0, maxTop));
            topCandidates.Add(Math.Clamp(rect.Bottom + ClientHelpCollisionGap, 0, maxTop));
        }

        foreach (int clientTop in topCandidates.OrderBy(value => Math.Abs(value - preferredTop)).ThenBy(static value => value).ToArray())
        {
            var verticalBand = new Rectangle(0, clientTop, form.ClientSize.Width, help.Height);
            var leftCandidates = new HashSet<int>
            {
                preferredLeft,
                Math.Clamp(ClientHelpRightMargin, 0, maxLeft),
                0,
                maxLeft
            };

            foreach (var rect in occupied.Where(rect => rect.IntersectsWith(verticalBand)))
            {
                leftCandidates.Add(Math.Clamp(rect.Left - help.Width - ClientHelpCollisionGap, 0, maxLeft));
                leftCandidates.Add(Math.Clamp(rect.Right + ClientHelpCollisionGap, 0, maxLeft));
            }

            foreach (int left in leftCandidates.OrderByDescending(value => value))
            {
                var candidate = new Rectangle(left, clientTop, help.Width, help.Height);
                if (!occupied.Any(rect => rect.IntersectsWith(candidate)))
                {
                    location = new Point(left, clientTop);
                    return true;
                }
            }
        }

        location = Point.Empty;
        return false;
    }

    /// <summary>
    /// Lists form-client rectangles the Help button must avoid: every visible control except the
    /// button and standard-named Help buttons. A TabControl contributes only its tab-header band,
    /// and listed containers with children contribute nothing themselves, so the search can use
    /// empty space inside them while their children are still reserved one by one through
    /// AllControls.
    /// </summary>
    private static List<Rectangle> GetClientOccupiedBounds(Form form, Control help, int collisionGap)
    {
        var clientBounds = new Rectangle(Point.Empty, form.ClientSize);
        var occupied = new List<Rectangle>();

        foreach (Control control in AllControls(form))
        {
            if (ReferenceEquals(control, help)
                || control.IsDisposed
                || !control.Visible
                || string.Equals(control.Name, StandardFormHelpButtonName, StringComparison.Ordinal))
            {
                continue;
            }

            if (control is TabControl tabControl)
            {
                AddTabControlOccupiedArea(form, tabControl, clientBounds, collisionGap, occupied);
                continue;
            }

            if (IsLayoutContainer(control) || !TryGetClientBounds(form, control, out Rectangle bounds))
            {
                continue;
            }

            AddInflatedClipped(bounds, clientBounds, collisionGap, occupied);
        }

        return occupied;
    }

    /// <summary>
    /// Reserves the tab headers: the part of the tab control between its outer edge and its display
    /// rectangle on the side the tabs are aligned to. Example with top tabs: control top 40 and
    /// display top 62 reserve a 22 px band across the full width. If either conversion fails,
    /// nothing is reserved.
    /// </summary>
    private static void AddTabControlOccupiedArea(Form form, TabControl tabControl, Rectangle clientBounds, int collisionGap, ICollection<Rectangle> occupied)
    {
        if (!TryGetClientBounds(form, tabControl, out Rectangle tabBounds))
        {
            return;
        }

        Rectangle displayBounds;
        try
        {
            Rectangle displayScreen = tabControl.RectangleToScreen(tabControl.DisplayRectangle);
            displayBounds = form.RectangleToClient(displayScreen);
        }
        catch
        {
            return;
        }

        Rectangle occupiedArea;
        switch (tabControl.Alignment)
        {
            case TabAlignment.Bottom:
                occupiedArea = new Rectangle(tabBounds.Left, displayBounds.Bottom, tabBounds.Width, Math.Max(0, tabBounds.Bottom - displayBounds.Bottom));
                break;

            case TabAlignment.Left:
                occupiedArea = new Rectangle(tabBounds.Left, tabBounds.Top, Math.Max(0, displayBounds.Left - tabBounds.Left), tabBounds.Height);
                break;

            case TabAlignment.Right:
                occupiedArea = new Rectangle(displayBounds.Right, tabBounds.Top, Math.Max(0, tabBounds.Right - displayBounds.Right), tabBounds.Height);
                break;

            default:
                occupiedArea = new Rectangle(tabBounds.Left, tabBounds.Top, tabBounds.Width, Math.Max(0, displayBounds.Top - tabBounds.Top));
                break;
        }

        AddInflatedClipped(occupiedArea, clientBounds, collisionGap, occupied);
    }

    /// <summary>
    /// Clips to the client area first, dropping rectangles wholly outside it, then grows the rest
    /// by the gap on every side, so a kept rectangle can reach up to the gap past the client edge.
    /// </summary>
    private static void AddInflatedClipped(Rectangle bounds, Rectangle clientBounds, int collisionGap, ICollection<Rectangle> occupied)
    {
        bounds.Intersect(clientBounds);
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        if (collisionGap > 0)
        {
            bounds.Inflate(collisionGap, collisionGap);
        }
        occupied.Add(bounds);
    }

    /// <summary>
    /// Only the listed container types are skipped; any other control type with children is still
    /// reserved as a whole.
    /// </summary>
    private static bool IsLayoutContainer(Control control)
    {
        // Containers with children are not reserved as a whole; their child
        // controls are reserved individually.
        if (!control.HasChildren)
        {
            return false;
        }

        return control is Panel
            || control is TableLayoutPanel
            || control is FlowLayoutPanel
            || control is GroupBox
            || control is SplitContainer
            || control is SplitterPanel
            || control is TabPage
            || control is UserControl;
    }

    /// <summary>
    /// Converts a control's client rectangle to the form's client coordinates via screen
    /// coordinates; any exception gives an empty rectangle and false.
    /// </summary>
    private static bool TryGetClientBounds(Form form, Control control, out Rectangle bounds)
    {
        try
        {
            var screen = control.RectangleToScreen(control.ClientRectangle);
            bounds = form.RectangleToClient(screen);
            return true;
        }
        catch
        {
            bounds = Rectangle.Empty;
            return false;
        }
    }

    /// <summary>
    /// Used when no free spot exists. Builds candidate points from the preferred spot, the four
    /// corners and positions beside, above or below each occupied rectangle, then picks the least
    /// total overlap area, then the smallest distance from the preferred top, then the rightmost.
    /// </summary>
    private static Point FindBestClientHelpFallback(Form form, Control help, IReadOnlyCollection<Rectangle> occupied, int preferredLeft, int minTop, int maxLeft, int maxTop)
    {
        int preferredTop = minTop;
        var candidates = new HashSet<Point>
        {
            new Point(preferredLeft, Math.Clamp(preferredTop, 0, maxTop)),
            new Point(maxLeft, 0),
            new Point(0, 0),
            new Point(maxLeft, maxTop),
            new Point(0, maxTop)
        };

        foreach (var rect in occupied)
        {
            int left = Math.Clamp(rect.Left - help.Width - ClientHelpCollisionGap, 0, maxLeft);
            int right = Math.Clamp(rect.Right + ClientHelpCollisionGap, 0, maxLeft);
            int above = Math.Clamp(rect.Top - help.Height - ClientHelpCollisionGap, 0, maxTop);
            int below = Math.Clamp(rect.Bottom + ClientHelpCollisionGap, 0, maxTop);

            candidates.Add(new Point(left, Math.Clamp(preferredTop, 0, maxTop)));
            candidates.Add(new Point(right, Math.Clamp(preferredTop, 0, maxTop)));
            candidates.Add(new Point(preferredLeft, above));
            candidates.Add(new Point(preferredLeft, below));
        }

        return candidates
            .OrderBy(candidate => GetClientOverlapArea(new Rectangle(candidate, help.Size), occupied))
            .ThenBy(candidate => Math.Abs(candidate.Y - preferredTop))
            .ThenByDescending(candidate => candidate.X)
            .First();
    }

    /// <summary>
    /// Sums the overlap with each occupied rectangle in long arithmetic, so large width-by-height
    /// products cannot overflow int.
    /// </summary>
    private static long GetClientOverlapArea(Rectangle candidate, IEnumerable<Rectangle> occupied)
    {
        long area = 0;
        foreach (var rect in occupied)
        {
            var intersection = Rectangle.Intersect(candidate, rect);
            if (intersection.Width > 0 && intersection.Height > 0)
            {
                area += (long)intersection.Width * intersection.Height;
            }
        }

        return area;
    }

    /// <summary>
    /// Returns the minimum top for the client-area button: 8 px, or 6 px below the lowest visible
    /// top-docked tool strip when that is lower. Example: a menu strip ending at y=24 gives 30.
    /// Only strips with Dock set to Top count; if the screen conversion throws, the strip's
    /// parent-relative bottom is used.
    /// </summary>
    private static int GetBottomDockedToolStripBottom(Form form, Control? excluding = null)
    {
        int minTop = ClientHelpTopMargin;

        foreach (var control in AllControls(form))
        {
            if (ReferenceEquals(control, excluding) || !control.Visible || control is not ToolStrip || control.Dock != DockStyle.Top)
            {
                continue;
            }

            try
            {
                var screen = control.RectangleToScreen(control.ClientRectangle);
                var clientBounds = form.RectangleToClient(screen);
                minTop = Math.Max(minTop, clientBounds.Bottom + ClientHelpGapBelowTopStrip);
            }
            catch
            {
                minTop = Math.Max(minTop, control.Bottom + ClientHelpGapBelowTopStrip);
            }
        }

        return minTop;
    }

    /// <summary>
    /// Hides every other Help-looking button with the same context, except the one to keep, buttons
    /// with the standard name, and buttons owned by tab pages, user controls or tab help roots. The
    /// buttons are left in place rather than disposed.
    /// </summary>
    private static void RemoveOtherHelpButtons(Form form, int contextId, Button? keepVisible = null)
    {
        // Hide, rather than dispose, other help buttons that already belong to
        // this context so that only the chosen one stays visible.
        foreach (var button in AllControls(form)
            .OfType<Button>()
            .Where(button => !button.IsDisposed
                && !ReferenceEquals(button, keepVisible)
                && !string.Equals(button.Name, StandardFormHelpButtonName, StringComparison.Ordinal)
                && IsStandardHelpButton(button)
                && !IsAuxiliaryToolButton(button)
                && HtmlHelpService.GetContextId(form, button) == contextId)
            .ToArray())
        {
            button.Visible = false;
        }
    }

    /// <summary>
    /// A button counts as Help if its trimmed text is exactly "?", its name contains "Help" in any
    /// case, as in "btnHelp", or its accessible name contains "help".
    /// </summary>
    private static bool IsStandardHelpButton(Button button)
    {
        string name = button.Name ?? string.Empty;
        string text = (button.Text ?? string.Empty).Trim();
        string accessibleName = button.AccessibleName ?? string.Empty;
        return text == "?"
            || name.Contains("Help", StringComparison.OrdinalIgnoreCase)
            || accessibleName.Contains("help", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks the whole parent chain, so a button nested at any depth under a tab page, user control
    /// or a container named as a tab help root is excluded.
    /// </summary>
    private static bool IsAuxiliaryToolButton(Button button)
    {
        // Buttons hosted in tab pages, user controls or tab help roots belong to
        // those hosts and are never treated as the window's Help button.
        for (Control? parent = button.Parent; parent is not null; parent = parent.Parent)
        {
            if (parent is TabPage or UserControl)
                return true;

            if (string.Equals(parent.Name, "CalteMexTabContextHelpRoot", StringComparison.Ordinal)
                || parent.Name.Contains("TabContextHelp", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
    /// <summary>
    /// Uses the trimmed caption, or the type name when the caption is blank, in tooltips and
    /// accessible names.
    /// </summary>
    private static string DescribeForm(Form form)
        => string.IsNullOrWhiteSpace(form.Text) ? form.GetType().Name : form.Text.Trim();

    /// <summary>
    /// Status strips, context menus and disposed strips are never given a context or chosen to host
    /// the Help item.
    /// </summary>
    private static bool CanUseForToolStrip(ToolStrip toolStrip)
        => toolStrip is not StatusStrip
           && toolStrip is not ContextMenuStrip
           && !toolStrip.IsDisposed;

    /// <summary>
    /// Gives the strip its help context. The key is the form type name plus the field referencing
    /// the strip, or the strip's Name if no field does; an explicit entry supplies its ID,
    /// otherwise the strip's currently resolved ID is assigned back to it.
    /// </summary>
    private static void EnsureExplicitMapping(Form form, ToolStrip toolStrip)
    {
        string fieldName = FindFieldName(form, toolStrip) ?? toolStrip.Name ?? string.Empty;
        string key = $"{form.GetType().Name}/{fieldName}";
        var definition = ExplicitMappings.TryGetValue(key, out var explicitDefinition)
            ? explicitDefinition
            : new MenuHelpEntry(HtmlHelpService.GetContextId(form, toolStrip), CreateToolStripDescription(form, toolStrip, fieldName));

        HtmlHelpService.SetContext(toolStrip, definition.ContextId);
    }

    /// <summary>
    /// Builds a readable label: the form description, a dash, and a role taken from the field name.
    /// Example: "_siteTool" becomes "site toolbar"; with no field name the role is "menu" or
    /// "toolbar" by strip type.
    /// </summary>
    private static string CreateToolStripDescription(Form form, ToolStrip toolStrip, string fieldName)
    {
        string host = DescribeForm(form);
        string role = string.IsNullOrWhiteSpace(fieldName)
            ? (toolStrip is MenuStrip ? "menu" : "toolbar")
            : fieldName.TrimStart('_')
                .Replace("Toolbar", " toolbar", StringComparison.OrdinalIgnoreCase)
                .Replace("Tool", " toolbar", StringComparison.OrdinalIgnoreCase)
                .Replace("Menu", " menu", StringComparison.OrdinalIgnoreCase);

        return $"{host} — {role}";
    }

    /// <summary>
    /// Reflects over the form's fields, declared-only at each level so private fields of base
    /// classes are also seen, starting from the most derived type. Returns the first
    /// ToolStrip-typed field holding this exact instance, or null.
    /// </summary>
    private static string? FindFieldName(Form form, ToolStrip toolStrip)
    {
        for (Type? type = form.GetType(); type is not null; type = type.BaseType)
        {
            foreach (var field in type.GetFields(
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.DeclaredOnly))
            {
                if (typeof(ToolStrip).IsAssignableFrom(field.FieldType)
                    && ReferenceEquals(field.GetValue(form), toolStrip))
                {
                    return field.Name;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Lazy depth-first walk yielding each control before its descendants; callers that change the
    /// control tree while using it take a ToArray copy first.
    /// </summary>
    private static IEnumerable<Control> AllControls(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (var descendant in AllControls(child))
            {
                yield return descendant;
            }
        }
    }
}
