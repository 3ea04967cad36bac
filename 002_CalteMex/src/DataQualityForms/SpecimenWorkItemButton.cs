/*
 * Adds a "+" button for creating work items to the title bar of a section panel, with a
 * right-click quick menu, and keeps its visibility and enabled state in line with feature
 * availability and read-only state. EnsureWorkItemButton finds or creates the button by its fixed
 * control name. It places the button into the title row of a TableLayoutPanel header when it can,
 * and otherwise stacks it over the title label's parent. A click or a menu choice goes to
 * AddWorkItem, which checks CanAdd again, prefills a WorkItemSeed from the section and the record
 * current at that moment, shows the editor dialog and stores the result. RefreshWorkItemButton
 * only re-evaluates an existing button.
 */
using System.ComponentModel;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Licensing;
using CalteMex.Security;
using CalteMex.UI;
using WinFormsMdiPrototype;
namespace DataQualityForms;

internal static class SpecimenWorkItemButton
{
    /// <summary>
    /// This name is the only link between creation, refresh and lookup. FindButton matches it
    /// exactly with ordinal comparison, so a mismatch would make EnsureWorkItemButton add a second
    /// button.
    /// </summary>
    private const string ButtonName = "btn_AddWorkItem";

    /// <summary>
    /// Does nothing until EnsureWorkItemButton has created a button. When the feature is
    /// unavailable the button is hidden and disabled. When the feature is present but CanAdd fails,
    /// the button stays visible but disabled.
    /// </summary>
    public static void RefreshWorkItemButton(UserControl panel)
    {
        var button = FindButton<Button>(panel, ButtonName);
        if (button == null)
            return;

        bool featureAvailable = FeatureManager.IsAvailable(CalteMexFeature.SpecimenWorkItemsPanel);
        button.Visible = featureAvailable;
        button.Enabled = featureAvailable && CanAdd(panel);
    }

    /// <summary>
    /// The checks run in order: feature modify permission, license session, read-only state of the
    /// containing form, read-only state of the panel itself, and finally whether collection paths
    /// exist. The first failure returns false.
    /// </summary>
    private static bool CanAdd(UserControl panel)
    {
        if (!FeatureManager.CanModify(CalteMexFeature.SpecimenWorkItemsPanel))
            return false;

        if (!CalteMexLicenseSession.Current.CanModify)
            return false;

        if (panel.FindForm() is ICollectionReadOnlyAwareDocument readOnlyDocument &&
            readOnlyDocument.IsCollectionReadOnly)
        {
            return false;
        }

        if (panel is ICollectionReadOnlyAwareControl readOnlyControl &&
            readOnlyControl.IsCollectionReadOnly)
        {
            return false;
        }

        return CollectionDataPathProvider.Paths != null;
    }

    /// <summary>
    /// Safe to call repeatedly. It returns on null or disposed input. When the feature is
    /// unavailable it removes and disposes any existing button. An existing button is shown and
    /// re-evaluated. A new button is created only when a title label can be found.
    /// </summary>
    public static void EnsureWorkItemButton(
        UserControl panel,
        SectionDescriptor section,
        Func<MuseumSpecimenRecord?> modelProvider)
    {
        if (panel == null || section == null || modelProvider == null || panel.IsDisposed)
            return;

        if (!FeatureManager.IsAvailable(CalteMexFeature.SpecimenWorkItemsPanel))
        {
            Button? unavailable = FindButton<Button>(panel, ButtonName);
            if (unavailable != null)
            {
                unavailable.Visible = false;
                unavailable.Parent?.Controls.Remove(unavailable);
                unavailable.Dispose();
            }
            return;
        }

        // A section named WorkItems, in any letter case, gets no button, and an existing one on it
        // is left untouched because this return comes before the lookup.
        if (string.Equals(section.Name, "WorkItems", StringComparison.OrdinalIgnoreCase))
            return;

        var existing = FindButton<Button>(panel, ButtonName);
        if (existing != null)
        {
            existing.Visible = true;
            existing.Enabled = CanAdd(panel);
            return;
        }

        Label? titleLabel = FindTitleLabel(panel);
        if (titleLabel == null)
            return;

        // Enabled is evaluated only once here, so later changes in permission or read-only state
        // need RefreshWorkItemButton or another Ensure call.
        Button button = new Button
        {
            Name = ButtonName,
            Text = "+",
            AccessibleName = "Add Work Item",
            AccessibleDescription = "Create a dashboard work item for this specimen and panel.",
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            TabStop = false,
            Enabled = CanAdd(panel)
        };

        UserControlHeaderButtonStyleManager.ApplyToTitleBar(button, titleLabel);

        // The tooltip and the quick menu belong to this one button and are disposed through its
        // Disposed handlers.
        ToolTip toolTip = new ToolTip
        {
            InitialDelay = 250,
            ReshowDelay = 100,
            AutoPopDelay = 7000,
            ShowAlways = true
        };
        toolTip.SetToolTip(
            button,
            ToolTipTextFormatter.Wrap("Add a work item for this specimen and panel. Right-click for quick tasks.", 72));

        button.Disposed += delegate
        {
            toolTip.Dispose();
        };

        ContextMenuStrip quickMenu = BuildQuickMenu(panel, section, modelProvider, titleLabel);
        button.ContextMenuStrip = quickMenu;
        button.Disposed += delegate
        {
            quickMenu.Dispose();
        };

        // modelProvider is called at click time, so the seed reflects the record shown then, not
        // the one present when the button was created.
        button.Click += delegate
        {
            AddWorkItem(panel, section, modelProvider(), titleLabel, null, null);
        };

        // The label can outlive the button, so both color handlers check for disposal before
        // restyling.
        titleLabel.BackColorChanged += delegate
        {
            if (!button.IsDisposed && !titleLabel.IsDisposed)
                UserControlHeaderButtonStyleManager.ApplyToTitleBar(button, titleLabel);
        };

        titleLabel.ForeColorChanged += delegate
        {
            if (!button.IsDisposed && !titleLabel.IsDisposed)
                UserControlHeaderButtonStyleManager.ApplyToTitleBar(button, titleLabel);
        };

        // Falls back to the panel when the label has no parent. Only a TableLayoutPanel host is
        // tried for cell integration. Otherwise the button is added on top and positioned by its
        // Top|Right anchor.
        Control host = titleLabel.Parent ?? panel;
        bool structuredHeader = host is TableLayoutPanel headerLayout && IntegrateWithStructuredHeader(
            headerLayout,
            titleLabel,
            button);

        if (!structuredHeader)
        {
            host.Controls.Add(button);
            button.BringToFront();
        }
        // Captures host and structuredHeader, so the refresh matches how the button was actually
        // placed.
        void RefreshHeaderAppearance()
        {
            if (panel.IsDisposed || titleLabel.IsDisposed)
                return;

            if (structuredHeader && host is TableLayoutPanel layout)
            {
                UserControlHeaderLayoutManager.RefreshHeaderAppearance(layout, titleLabel);
                layout.PerformLayout();
                button.BringToFront();
                return;
            }

            UserControlHeaderLayoutManager.Normalize(panel, titleLabel);
        }

        // BeginInvoke needs a window handle, so without one the refresh waits for HandleCreated.
        // That handler stays attached and runs again each time the handle is created.
        if (panel.IsHandleCreated)
            panel.BeginInvoke(RefreshHeaderAppearance);
        else
            panel.HandleCreated += delegate
            {
                panel.BeginInvoke(RefreshHeaderAppearance);
            };
    }

    /// <summary>
    /// Returns false and leaves the header untouched when any control is disposed, when the title
    /// is not in column 0, or when no other control shares its row. The caller then falls back to
    /// plain stacking.
    /// </summary>
    private static bool IntegrateWithStructuredHeader(TableLayoutPanel header, Label titleLabel, Button button)
    {
        if (header.IsDisposed || titleLabel.IsDisposed || button.IsDisposed)
            return false;

        TableLayoutPanelCellPosition titlePosition = header.GetPositionFromControl(titleLabel);
        if (titlePosition.Row < 0 || titlePosition.Column != 0)
            return false;

        // Keep the add button in the same row as the title. Do not move cells
        // below this row.
        int commandRow = titlePosition.Row;

        // Collects the controls to the right of the title in its row, rightmost first, so each
        // shift by one column moves into a cell that has already been vacated.
        var commandControls = header.Controls
            .Cast<Control>()
            .Where(control => !ReferenceEquals(control, titleLabel))
            .Select(control => new { Control = control, Position = header.GetPositionFromControl(control) })
            .Where(item => item.Position.Row == commandRow && item.Position.Column > titlePosition.Column)
            .OrderByDescending(item => item.Position.Column)
            .ToList();

        if (commandControls.Count == 0)
            return false;

        // Example: ColumnCount 3 with commands in columns 1 and 2 gives maxColumn = max(3, 3) = 3.
        // ColumnCount becomes 4, the commands move to columns 2 and 3, and the button takes column
        // 1.
        int maxColumn = Math.Max(header.ColumnCount, commandControls.Max(item => item.Position.Column) + 1);

        header.SuspendLayout();

        try
        {
            header.ColumnCount = maxColumn + 1;
            float usedWidth = 38F;
            // The 38-pixel absolute style is appended after any existing column styles.
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, usedWidth));

            foreach (var item in commandControls)
            {
                header.SetCellPosition(
                    item.Control,
                    new TableLayoutPanelCellPosition(item.Position.Column + 1, item.Position.Row));
            }

            // Fill docking with a two-pixel side margin makes the button occupy its whole cell.
            button.Dock = DockStyle.Fill;
            button.Margin = new Padding(2, 0, 2, 0);
            header.Controls.Add(button, 1, commandRow);
            return true;
        }
        finally
        {
            // Layout is suspended only after the early exits, so every path that reaches the try
            // block resumes it once, with the moved controls laid out together.
            header.ResumeLayout(true);
        }
    }

    /// <summary>
    /// The button click and every quick-menu entry lead here. Null overrides fall back to
    /// InferCategory and BuildTitle. A dialog is shown for every refusal, for saving and for
    /// failure.
    /// </summary>
    private static void AddWorkItem(
        UserControl panel,
        SectionDescriptor section,
        MuseumSpecimenRecord? record,
        Label titleLabel,
        string? categoryOverride,
        string? titleOverride)
    {
        // Permission and read-only state are checked again at click time, because they may have
        // changed since the button's Enabled value was set.
        if (!CanAdd(panel))
        {
            MessageBox.Show(
                panel.FindForm(),
                "Work items cannot be added while this collection is read-only.",
                "Add Work Item",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        CollectionPaths? paths = CollectionDataPathProvider.Paths;
        if (paths == null)
        {
            MessageBox.Show(
                panel.FindForm(),
                "Select an available collection before adding a work item.",
                "Add Work Item",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // A source path is recorded only when the owning form is a
        // ScientificClassificationViewForm, and it is normalized only when not blank.
        string? sourceRecordPath = (panel.FindForm() as ScientificClassificationViewForm)?.LoadedPath;
        if (!string.IsNullOrWhiteSpace(sourceRecordPath))
        {
            sourceRecordPath = CollectionDataPathProvider.NormalizeForStorage(sourceRecordPath);
        }

        // An empty-string override is not null, so "Other work item..." keeps an empty title
        // instead of one built by BuildTitle.
        WorkItemSeed entry = new WorkItemSeed
        {
            Category = categoryOverride ?? InferCategory(section.Name),
            Title = titleOverride ?? BuildTitle(section.Name, section.Tag),
            SpecimenInventoryNumber = record?.RecordIdentity?.InventoryNumber,
            RecordUniqueId = record?.RecordIdentity?.UniqueId,
            SourceRecordPath = sourceRecordPath,
            PanelId = section.Name,
            PanelDisplayName = string.IsNullOrWhiteSpace(section.Tag) ? titleLabel.Text : section.Tag,
            Priority = "Normal",
            AssignedTo = CalteMexSession.CurrentUser?.UserId ?? Environment.UserName,
            CreatedBy = CalteMexSession.CurrentUser?.UserId ?? Environment.UserName
        };
        // Nothing is stored if the dialog is cancelled or returns no result. The editor is
        // disposed on every path.
        using (WorkItemForm editor = new WorkItemForm(entry, null, false))
        {
            if (editor.ShowDialog(panel.FindForm()) != DialogResult.OK || editor.Result == null)
                return;

            // Any storage exception is reported with its message and not rethrown, so the panel
            // stays usable.
            try
            {
                WorkItemService store = new WorkItemService(paths);
                store.AddItem(editor.Result);
                MessageBox.Show(
                    panel.FindForm(),
                    "The work item was added to the Work Dashboard.",
                    "Work Item Added",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    panel.FindForm(),
                    "The work item could not be saved.\n\n" + exception.Message,
                    "Add Work Item",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// Built once per button. The image entry and its separator appear only for section names
    /// containing ImageSelection.
    /// </summary>
    private static ContextMenuStrip BuildQuickMenu(
        UserControl panel,
        SectionDescriptor section,
        Func<MuseumSpecimenRecord?> modelProvider,
        Label titleLabel)
    {
        ContextMenuStrip menu = new ContextMenuStrip();

        if (NameContainsAny(section.Name, "ImageSelection"))
        {
            menu.Items.Add("Add / replace image", null, delegate
            {
                AddWorkItem(panel, section, modelProvider(), titleLabel, "Imaging", "Add or replace specimen image");
            });
            menu.Items.Add(new ToolStripSeparator());
        }

        // A null Tag concatenates as empty, giving just "Complete information in ".
        menu.Items.Add("Complete this panel", null, delegate
        {
            AddWorkItem(
                panel,
                section,
                modelProvider(),
                titleLabel,
                InferCategory(section.Name),
                "Complete information in " + section.Tag);
        });

        menu.Items.Add("Verify information", null, delegate
        {
            AddWorkItem(
                panel,
                section,
                modelProvider(),
                titleLabel,
                InferCategory(section.Name),
                "Verify information in " + section.Tag);
        });

        menu.Items.Add("Other work item...", null, delegate
        {
            AddWorkItem(panel, section, modelProvider(), titleLabel, "Other", string.Empty);
        });

        return menu;
    }

    /// <summary>
    /// The first matching group wins, so the order matters. For example, a name containing both
    /// Preparation and ImageSelection yields Imaging. A null, blank or unmatched name yields
    /// Cataloguing.
    /// </summary>
    private static string InferCategory(string sectionName)
    {
        string name = sectionName ?? string.Empty;

        if (NameContainsAny(name, "ImageSelection", "DrawingColoring", "FormationDrawing"))
            return "Imaging";
        if (NameContainsAny(name, "Preparation"))
            return "Preparation";
        if (NameContainsAny(name, "Conservation", "ConditionMonitoring", "HandlingAndTransport"))
            return "Conservation";
        if (NameContainsAny(name, "Exhibit", "Exhibition", "PublicExhibitLabel", "ChildrenExhibitLabel"))
            return "Exhibition";
        if (NameContainsAny(name, "Article", "Reference", "ScientificValue", "Paleoecological"))
            return "Research";
        if (NameContainsAny(name, "CollectionLocation"))
            return "Inventory";

        return "Cataloguing";
    }

    /// <summary>
    /// Same first-match order as InferCategory. Unmatched names use the tag, or the section name
    /// when the tag is blank. For example, tag "Measurements" gives "Complete or add information in
    /// Measurements".
    /// </summary>
    private static string BuildTitle(string sectionName, string? sectionTag)
    {
        if (NameContainsAny(sectionName, "ImageSelection"))
            return "Add or replace specimen image";

        if (NameContainsAny(sectionName, "Preparation"))
            return "Complete preparation work or documentation";

        if (NameContainsAny(sectionName, "ScientificClassification", "TaxonomicIdentification"))
            return "Complete or verify taxonomic information";

        if (NameContainsAny(sectionName, "IdentificationHistory"))
            return "Complete identification history";

        if (NameContainsAny(sectionName, "CollectionLocation"))
            return "Complete or verify collection location";

        if (NameContainsAny(sectionName, "AdvancedGeoreference", "GpsForm"))
            return "Complete or verify georeference information";

        string? label = string.IsNullOrWhiteSpace(sectionTag) ? sectionName : sectionTag;
        return "Complete or add information in " + label;
    }

    /// <summary>
    /// Case-insensitive substring test. A null or whitespace value matches nothing.
    /// </summary>
    private static bool NameContainsAny(string? value, params string[] fragments)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        return fragments.Any(fragment => value.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Looks for a SectionTitle or _sectionTitle field from the concrete type upward. The first
    /// non-disposed Label found wins. Otherwise it returns the topmost visible label no taller than
    /// 48 pixels, preferring the widest on ties, or null when there is none.
    /// </summary>
    private static Label? FindTitleLabel(UserControl panel)
    {
        // Sections expose their title through a SectionTitle or _sectionTitle
        // field. Reflection keeps this safe across the application's
        // heterogeneous section controls.
        for (Type? type = panel.GetType(); type != null; type = type.BaseType)
        {
            foreach (string memberName in new[] { "SectionTitle", "_sectionTitle" })
            {
                if (type.GetField(
                        memberName,
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic)
                    ?.GetValue(panel) is Label fieldTitle &&
                    !fieldTitle.IsDisposed)
                {
                    return fieldTitle;
                }
            }
        }

        // Location is relative to the label's parent, so it is converted through screen
        // coordinates into panel coordinates before labels in different containers are compared.
        return All(panel)
            .OfType<Label>()
            .Where(label => label.Visible && label.Height <= 48)
            .OrderBy(label => panel.PointToClient(
                label.Parent!.PointToScreen(label.Location)).Y)
            .ThenByDescending(label => label.Width)
            .FirstOrDefault();
    }

    /// <summary>
    /// Lazy depth-first, pre-order walk that yields every descendant, not only direct children.
    /// </summary>
    private static IEnumerable<Control> All(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;

            if (child.HasChildren)
            {
                foreach (Control nested in All(child))
                    yield return nested;
            }
        }
    }

    /// <summary>
    /// Returns the first control in pre-order with that exact name and type, or null.
    /// </summary>
    private static T? FindButton<T>(Control root, string name)
        where T : Control
    {
        return All(root)
            .OfType<T>()
            .FirstOrDefault(control => string.Equals(control.Name, name, StringComparison.Ordinal));
    }
}
