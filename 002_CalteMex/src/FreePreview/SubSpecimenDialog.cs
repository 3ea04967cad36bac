/*
 * Collects the fields for a new sub-specimen record in a modal WinForms dialog and returns them
 * through Request as trimmed control text. The component tab stacks label/control pairs in a
 * two-column table. The chosen component type selects a vocabulary definition, which relabels,
 * hides and refills the category, detail, side, position and relationship rows. When a type change
 * leaves current values outside the new definition, the user chooses to clear them, keep them or
 * revert the type. A shared _applyingTypeContext flag makes the change handlers return while the
 * code itself rewrites those controls. With requireInventory set, an inventory row and a
 * copy-from-main tab are added, and OK reads Create.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CalteMex.SpecimenStructures;
using CalteMex.Theming;

namespace FreePreview
{
    internal sealed class SubSpecimenDialog : Form
    {
        private readonly TextBox _inventory;
        private readonly TextBox _componentCode;
        private readonly ComboBox _componentType;
        private readonly ComboBox _elementCategory;
        private readonly ComboBox _anatomicalElement;
        private readonly ComboBox _side;
        private readonly TextBox _elementPosition;
        private readonly ComboBox _relationship;
        private readonly ComboBox _confidence;
        private readonly CheckBox _physicalObject;
        private readonly TextBox _notes;
        private readonly CheckBox _copyTaxonomy;
        private readonly CheckBox _copyGeology;
        private readonly CheckBox _copyProvenance;
        private readonly CheckBox _copyAcquisition;
        private readonly CheckBox _copyFieldSession;
        /// <summary>
        /// Assigned in the constructor before BuildComponentTab runs, because that method reads it
        /// to decide whether the inventory row exists; Ok_Click also reads it to decide whether a
        /// blank inventory blocks closing.
        /// </summary>
        private readonly bool _requireInventory;
        /// <summary>
        /// Stays null until BuildComponentTab runs; ApplyTypeContext and SetRowVisible return early
        /// while it is null.
        /// </summary>
        private TableLayoutPanel? _componentRoot;
        private Label? _categoryLabel;
        private Label? _detailLabel;
        private Label? _sideLabel;
        private Label? _positionLabel;
        private Label? _relationshipLabel;
        /// <summary>
        /// Table row indexes of the type-dependent fields, recorded so SetRowVisible can collapse
        /// them; -1 means not yet laid out, and SetRowVisible ignores negative indexes.
        /// </summary>
        private int _categoryRow = -1;
        private int _detailRow = -1;
        private int _sideRow = -1;
        private int _positionRow = -1;
        /// <summary>
        /// Last accepted component type; it is compared case-insensitively to detect a real change
        /// and is written back when the user cancels a change.
        /// </summary>
        private string _lastComponentType = string.Empty;
        /// <summary>
        /// Re-entrancy guard: while true, the type, category and detail handlers return at once, so
        /// programmatic Text and Items changes cannot start a prompt or a refresh.
        /// </summary>
        private bool _applyingTypeContext;

        /// <summary>
        /// Each read builds a fresh request from trimmed Text, so typed combo values pass through
        /// even if they are not list items. Hidden rows still contribute their values. Without
        /// requireInventory the copy checkboxes are never configured and keep the CheckBox default
        /// of unchecked, and the inventory box stays empty.
        /// </summary>
        public CreateSubSpecimenRequest Request => new CreateSubSpecimenRequest
        {
            InventoryNumber = _inventory.Text.Trim(),
            ComponentCode = _componentCode.Text.Trim(),
            ComponentType = _componentType.Text.Trim(),
            ElementCategory = _elementCategory.Text.Trim(),
            AnatomicalElement = _anatomicalElement.Text.Trim(),
            Side = _side.Text.Trim(),
            ElementPosition = _elementPosition.Text.Trim(),
            RelationshipToParent = _relationship.Text.Trim(),
            Confidence = _confidence.Text.Trim(),
            IsPhysicalObject = _physicalObject.Checked,
            Notes = _notes.Text.Trim(),
            CopyTaxonomy = _copyTaxonomy.Checked,
            CopyGeologyAndContext = _copyGeology.Checked,
            CopyProvenance = _copyProvenance.Checked,
            CopyAcquisitionDetails = _copyAcquisition.Checked,
            CopyFieldCollectingSession = _copyFieldSession.Checked
        };

        /// <summary>
        /// All input controls are created before BuildComponentTab, because that method fills, lays
        /// out and wires them.
        /// </summary>
        public SubSpecimenDialog(string text, bool requireInventory, string parentInventory = "",
               string componentCode = "", string componentType = "Component", string elementCategory = "",
               string anatomicalElement = "", string side = "", string position = "")
        {
            _inventory = new TextBox();
            _componentCode = new TextBox();
            _componentType = new ComboBox();
            _elementCategory = new ComboBox();
            _anatomicalElement = new ComboBox();
            _side = new ComboBox();
            _elementPosition = new TextBox();
            _relationship = new ComboBox();
            _confidence = new ComboBox();
            _physicalObject = new CheckBox();
            _notes = new TextBox();
            _copyTaxonomy = new CheckBox();
            _copyGeology = new CheckBox();
            _copyProvenance = new CheckBox();
            _copyAcquisition = new CheckBox();
            _copyFieldSession = new CheckBox();

            _requireInventory = requireInventory;

            Text = text;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Width = 690;
            Height = requireInventory ? 650 : 590;

            var tabs = new TabControl
            {
                Dock = DockStyle.Fill,
                Padding = new Point(12, 4)
            };

            var componentTab = new TabPage("Component")
            {
                Padding = new Padding(8)
            };
            componentTab.Controls.Add(BuildComponentTab(
                parentInventory,
                componentCode,
                componentType,
                elementCategory,
                anatomicalElement,
                side,
                position));
            tabs.TabPages.Add(componentTab);

            // The copy-from-main tab exists only when an inventory number is required; otherwise
            // the copy flags in Request stay false.
            if (requireInventory)
                tabs.TabPages.Add(BuildRelationshipTab());

            // With RightToLeft flow, the first button added (OK) sits at the right edge and Cancel
            // sits to its left.
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 54,
                Padding = new Padding(8),
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false
            };

            var okButton = new Button { Text = requireInventory ? "Create" : "OK", DialogResult = DialogResult.OK, AutoSize = true };
            var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            // The OK button also carries DialogResult.OK, so the form closes after this handler
            // unless Ok_Click resets DialogResult to None.
            okButton.Click += Ok_Click;
            flow.Controls.Add(okButton);
            flow.Controls.Add(cancelButton);

            // The bottom-docked bar is added after the fill-docked tabs. WinForms docks in reverse
            // z-order, so the bar takes its strip first and the tabs fill the rest.
            Controls.Add(tabs);
            Controls.Add(flow);
            AcceptButton = okButton;
            CancelButton = cancelButton;
            ApplicationThemeManager.Register(this);
        }

        /// <summary>
        /// Rows are numbered with a running counter, so the optional inventory row shifts
        /// everything below it. For example, Category lands on row 3 with the inventory row and on
        /// row 2 without it. That is why each type-dependent row index is recorded as it is added.
        /// </summary>
        private Control BuildComponentTab(string parentInventory, string componentCode, string componentType,
               string elementCategory, string anatomicalElement,
               string side, string position)
        {
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(10),
                ColumnCount = 2
            };
            _componentRoot = root;
            // The label column is fixed at 165 pixels; the input column takes the remaining width.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            var row = 0;
            if (_requireInventory)
            {
                _inventory.Text = parentInventory;
                AddRow(root, "Inventory number", _inventory, row++);
            }

            _componentCode.Text = componentCode;
            AddRow(root, "Component code", _componentCode, row++);
            // AddCombo uses DropDown style, so the component type can be typed freely as well as
            // picked from the vocabulary list.
            AddCombo(_componentType, SpecimenStructureVocabulary.ComponentTypes, componentType);
            AddRow(root, "Component type", _componentType, row++);
            _categoryRow = row;
            _categoryLabel = AddRow(root, "Category", _elementCategory, row++);
            _detailRow = row;
            _detailLabel = AddRow(root, "Detail", _anatomicalElement, row++);
            _sideRow = row;
            _sideLabel = AddRow(root, "Side", _side, row++);
            _positionRow = row;
            _positionLabel = AddRow(root, "Position / number", _elementPosition, row++);

            _relationshipLabel = AddRow(root, "Relationship", _relationship, row++);

            // DropDownList restricts confidence to the vocabulary list, and index 0 preselects its
            // first level.
            _confidence.DropDownStyle = ComboBoxStyle.DropDownList;
            _confidence.Items.AddRange(SpecimenStructureVocabulary.ConfidenceLevels.Cast<object>().ToArray());
            _confidence.SelectedIndex = 0;
            AddRow(root, "Confidence", _confidence, row++);

            _physicalObject.Text = "This record represents a physical object";
            _physicalObject.Checked = true;
            _physicalObject.AutoSize = true;
            AddRow(root, "Physical object", _physicalObject, row++);

            _notes.Multiline = true;
            _notes.AcceptsReturn = true;
            _notes.ScrollBars = ScrollBars.Vertical;
            _notes.Height = 70;
            // The row is 78 pixels: the 70-pixel notes box plus the 3 + 5 pixel top and bottom
            // margins that AddRow applies.
            AddRow(root, "Notes", _notes, row++, 78);

            // Initial values are set after every row exists and before any handler is wired, so
            // these assignments cannot trigger a refresh or prompt; the ?? guards cover null
            // arguments passed explicitly.
            _elementCategory.Text = elementCategory ?? string.Empty;
            _anatomicalElement.Text = anatomicalElement ?? string.Empty;
            _side.Text = side ?? string.Empty;
            _elementPosition.Text = position ?? string.Empty;

            // SelectionChangeCommitted fires only for user picks from the list. Leave covers
            // values typed by hand.
            _componentType.SelectionChangeCommitted += ComponentType_SelectionChangeCommitted;
            _componentType.Leave += ComponentType_Leave;
            _elementCategory.SelectionChangeCommitted += ElementCategory_SelectionChangeCommitted;
            _elementCategory.Leave += ElementCategory_Leave;
            _anatomicalElement.SelectionChangeCommitted += AnatomicalElement_SelectionChangeCommitted;

            // Seeding _lastComponentType means leaving the type box unchanged later does not
            // prompt. preserveValues keeps the constructor's category, detail and side values
            // while the lists are filled.
            _lastComponentType = _componentType.Text.Trim();
            ApplyTypeContext(SpecimenStructureVocabulary.GetDefinition(_lastComponentType), preserveValues: true);
            return root;
        }

        /// <summary>
        /// The selected item is passed because, during SelectionChangeCommitted, the combo Text can
        /// still hold the previous value.
        /// </summary>
        private void ComponentType_SelectionChangeCommitted(object? sender, EventArgs e) => HandleComponentTypeChanged(_componentType.SelectedItem?.ToString());

        /// <summary>
        /// Passing null makes the handler read the typed Text instead.
        /// </summary>
        private void ComponentType_Leave(object? sender, EventArgs e) => HandleComponentTypeChanged(null);

        /// <summary>
        /// The type change is resolved in order: ignore an unchanged type, list the values the new
        /// definition rejects, ask the user, optionally clear, then relabel and refill. For
        /// example, if Side holds Left and the new definition hides the side row, the prompt lists
        /// the current side label followed by ": Left".
        /// </summary>
        private void HandleComponentTypeChanged(string? committedType)
        {
            if (_applyingTypeContext)
                return;

            var newType = (committedType ?? _componentType.Text).Trim();
            // Matching ignores case and surrounding spaces, so retyping the same type in different
            // case does not prompt.
            if (string.Equals(newType, _lastComponentType, StringComparison.OrdinalIgnoreCase))
                return;

            var definition = SpecimenStructureVocabulary.GetDefinition(newType);
            var incompatible = GetIncompatibleValues(definition);
            var clear = false;
            if (incompatible.Count > 0)
            {
                var answer = MessageBox.Show(
                    this,
                    "Changing the component type makes some existing values no longer applicable:\n\n" +
                    string.Join("\n", incompatible.Select(value => "• " + value)) +
                    "\n\nYes = clear incompatible values\nNo = keep the values (hidden values remain stored)\nCancel = keep the current type",
                    "Change Component Type",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question);
                if (answer == DialogResult.Cancel)
                {
                    // Restore without triggering another prompt.
                    _applyingTypeContext = true;
                    try
                    {
                        _componentType.Text = _lastComponentType;
                    }
                    finally
                    {
                        _applyingTypeContext = false;
                    }
                    return;
                }
                // No keeps every value, including those in rows about to be hidden; Request still
                // returns them because it reads Text regardless of visibility.
                clear = answer == DialogResult.Yes;
            }

            // Clearing runs before ApplyTypeContext, so the values it preserves are the
            // already-cleared ones.
            if (clear)
                ClearNotApplicableValues(definition);
            _lastComponentType = newType;
            ApplyTypeContext(definition, preserveValues: true);
        }

        /// <summary>
        /// Current values are captured before the combo lists are rebuilt, because SetComboItems
        /// clears Items and rewrites Text. The relationship is kept even when preserveValues is
        /// false and falls back to the definition default only when blank. The detail list is
        /// looked up from the captured category, not from the refilled combo.
        /// </summary>
        private void ApplyTypeContext(SpecimenStructureVocabulary.TypeDefinition definition, bool preserveValues)
        {
            // Labels and row indexes are assigned in BuildComponentTab before it calls this
            // method, which the null-forgiving label accesses below rely on.
            if (_componentRoot == null)
                return;

            _applyingTypeContext = true;
            try
            {
                var category = preserveValues ? _elementCategory.Text : string.Empty;
                var detail = preserveValues ? _anatomicalElement.Text : string.Empty;
                var side = preserveValues ? _side.Text : string.Empty;
                var relationship = _relationship.Text;

                _categoryLabel!.Text = definition.CategoryLabel;
                _detailLabel!.Text = definition.DetailLabel;
                _sideLabel!.Text = definition.SideLabel;
                _positionLabel!.Text = definition.PositionLabel;
                _relationshipLabel!.Text = "Relationship";

                SetRowVisible(_categoryRow, _categoryLabel, _elementCategory, definition.ShowCategory);
                SetRowVisible(_detailRow, _detailLabel, _anatomicalElement, definition.ShowDetail);
                SetRowVisible(_sideRow, _sideLabel, _side, definition.ShowSide);
                SetRowVisible(_positionRow, _positionLabel, _elementPosition, definition.ShowPosition);

                SetComboItems(_elementCategory, definition.Categories, category);
                SetComboItems(_anatomicalElement, SpecimenStructureVocabulary.GetDetails(definition.Type, category), detail);
                SetComboItems(_side, definition.SideValues, side);
                SetComboItems(_relationship, definition.Relationships,
                              string.IsNullOrWhiteSpace(relationship)
                                  ? definition.DefaultRelationship
                                  : relationship);
                _elementPosition.PlaceholderText = definition.PositionPlaceholder;
            }
            finally
            {
                _applyingTypeContext = false;
            }
        }

        /// <summary>
        /// With clearIncompatible, for example after a category pick from the list, the category
        /// comes from SelectedItem because Text may lag, and a detail missing from that category's
        /// list is blanked. On Leave, a typed detail is kept even if unlisted.
        /// </summary>
        private void RefreshDetailItems(bool clearIncompatible = false)
        {
            if (_applyingTypeContext)
                return;

            var current = _anatomicalElement.Text;
            var category = clearIncompatible
                ? _elementCategory.SelectedItem?.ToString() ?? _elementCategory.Text
                : _elementCategory.Text;
            var items = SpecimenStructureVocabulary.GetDetails(_componentType.Text, category);
            if (clearIncompatible && !SpecimenStructureVocabulary.ContainsValue(items, current))
                current = string.Empty;

            SetComboItems(_anatomicalElement, items, current);
        }

        /// <summary>
        /// Applies only to Bone and Skeletal element types, matched case-insensitively. Picking a
        /// detail from which a category can be inferred writes that category, then refreshes the
        /// detail list without clearing it.
        /// </summary>
        private void InferCategoryFromDetail()
        {
            if (_applyingTypeContext)
                return;

            var type = _componentType.Text.Trim();
            if (!string.Equals(type, "Bone", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(type, "Skeletal element", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var detail = _anatomicalElement.SelectedItem?.ToString() ?? _anatomicalElement.Text;
            var inferred = SpecimenStructureVocabulary.InferElementCategory(detail);
            if (!string.IsNullOrWhiteSpace(inferred))
            {
                _elementCategory.Text = inferred;
                // The detail is written back explicitly because it may have come from SelectedItem
                // while Text lagged, and RefreshDetailItems reads Text as the value to keep.
                _anatomicalElement.Text = detail;
                RefreshDetailItems();
            }
        }

        /// <summary>
        /// Returns one "label: value" entry per non-blank field the new definition hides or does
        /// not allow. Labels come from the current, pre-change captions. Detail is checked against
        /// the new type's details for the current category. Position is free text, so only its
        /// visibility matters. Relationship is checked only against the allowed list.
        /// </summary>
        private List<string> GetIncompatibleValues(SpecimenStructureVocabulary.TypeDefinition definition)
        {
            var incompatible = new List<string>();
            AddIncompatibleValue(incompatible, definition.ShowCategory, definition.Categories, _categoryLabel?.Text ?? "Category", _elementCategory.Text);
            AddIncompatibleValue(
                incompatible,
                definition.ShowDetail,
                SpecimenStructureVocabulary.GetDetails(definition.Type, _elementCategory.Text),
                _detailLabel?.Text ?? "Detail",
                _anatomicalElement.Text);
            AddIncompatibleValue(incompatible, definition.ShowSide, definition.SideValues, _sideLabel?.Text ?? "Side", _side.Text);

            if (!definition.ShowPosition && !string.IsNullOrWhiteSpace(_elementPosition.Text))
                incompatible.Add((_positionLabel?.Text ?? "Position") + ": " + _elementPosition.Text.Trim());
            if (!string.IsNullOrWhiteSpace(_relationship.Text) &&
                !SpecimenStructureVocabulary.ContainsValue(definition.Relationships, _relationship.Text))
            {
                incompatible.Add("Relationship: " + _relationship.Text.Trim());
            }
            return incompatible;
        }

        /// <summary>
        /// Blank values are never reported; a hidden row reports any non-blank value whether or not
        /// it is in the allowed list.
        /// </summary>
        private static void AddIncompatibleValue(
            List<string> incompatible,
            bool visible,
            IEnumerable<string> allowedValues,
            string label,
            string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            if (!visible || !SpecimenStructureVocabulary.ContainsValue(allowedValues, value))
                incompatible.Add(label + ": " + value.Trim());
        }

        /// <summary>
        /// Mirrors GetIncompatibleValues but acts on the controls. Detail is validated after
        /// category, so a category cleared here makes detail be checked against the list for an
        /// empty category. An unlisted relationship is replaced by the default, not blanked.
        /// </summary>
        private void ClearNotApplicableValues(SpecimenStructureVocabulary.TypeDefinition definition)
        {
            ClearComboUnlessValid(_elementCategory, definition.ShowCategory, definition.Categories);
            ClearComboUnlessValid(
                _anatomicalElement,
                definition.ShowDetail,
                SpecimenStructureVocabulary.GetDetails(definition.Type, _elementCategory.Text));
            ClearComboUnlessValid(_side, definition.ShowSide, definition.SideValues);

            if (!definition.ShowPosition)
                _elementPosition.Clear();
            if (!SpecimenStructureVocabulary.ContainsValue(definition.Relationships, _relationship.Text))
                _relationship.Text = definition.DefaultRelationship;
        }

        /// <summary>
        /// Blanks the combo when its row is hidden or its text is not in the allowed values; list
        /// items are left untouched.
        /// </summary>
        private static void ClearComboUnlessValid(ComboBox comboBox, bool visible, IEnumerable<string> allowedValues)
        {
            if (!visible || !SpecimenStructureVocabulary.ContainsValue(allowedValues, comboBox.Text))
                comboBox.Text = string.Empty;
        }

        /// <summary>
        /// A hidden row gets height 0 as well as invisible controls, because an absolute-height row
        /// would otherwise leave a blank gap. Showing restores 36, the default height AddRow gives
        /// every type-dependent row. Indexes outside RowStyles are ignored.
        /// </summary>
        private void SetRowVisible(int row, Label? label, Control control, bool visible)
        {
            if (_componentRoot == null || row < 0 || row >= _componentRoot.RowStyles.Count)
                return;
            if (label != null)
                label.Visible = visible;
            control.Visible = visible;
            _componentRoot.RowStyles[row].Height = visible ? 36 : 0;
        }

        /// <summary>
        /// Builds the copy tab: five copy checkboxes, all checked by default, plus Select all and
        /// None buttons that set all five at once.
        /// </summary>
        private TabPage BuildRelationshipTab()
        {
            var page = new TabPage("Copy from Main")
            {
                Padding = new Padding(14)
            };

            var layout = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true
            };

            layout.Controls.Add(new Label
            {
                Text = "Choose which current values are copied into the new sub-specimen. "
                    + "This is a one-time copy; later changes to the main specimen are not automatically inherited.",
                AutoSize = false,
                Width = 595,
                Height = 56
            });

            ConfigureCheckBox(_copyTaxonomy, "Taxonomy and identification", true);
            ConfigureCheckBox(_copyGeology, "Geology and context", true);
            ConfigureCheckBox(_copyProvenance, "Locality / provenance", true);
            ConfigureCheckBox(_copyAcquisition, "Acquisition details", true);
            ConfigureCheckBox(_copyFieldSession, "Field collecting session link", true);

            layout.Controls.AddRange(new Control[]
            {
                _copyTaxonomy,
                _copyGeology,
                _copyProvenance,
                _copyAcquisition,
                _copyFieldSession
            });

            var buttons = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Padding(0, 12, 0, 0)
            };
            var selectAll = new Button { Text = "Select all", AutoSize = true };
            var clear = new Button { Text = "None", AutoSize = true };
            selectAll.Click += SelectAll_Click;
            clear.Click += (_, _) => SetAllRelationshipChecks(false);
            buttons.Controls.Add(selectAll);
            buttons.Controls.Add(clear);
            layout.Controls.Add(buttons);

            page.Controls.Add(layout);
            return page;
        }

        /// <summary>
        /// Makes the combo editable, then fills it through SetComboItems.
        /// </summary>
        private static void AddCombo(ComboBox comboBox, IEnumerable<string> items, string value)
        {
            comboBox.DropDownStyle = ComboBoxStyle.DropDown;
            SetComboItems(comboBox, items, value);
        }

        /// <summary>
        /// Duplicates are dropped case-insensitively, keeping the first spelling. Text is set after
        /// the items, so a value absent from the list still appears in an editable combo, and a
        /// null value becomes empty. BeginUpdate and EndUpdate suppress repainting while the list
        /// is rebuilt.
        /// </summary>
        private static void SetComboItems(ComboBox comboBox, IEnumerable<string> items, string value)
        {
            var selectedValue = value ?? string.Empty;
            comboBox.BeginUpdate();
            try
            {
                comboBox.Items.Clear();
                comboBox.Items.AddRange(items
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Cast<object>()
                    .ToArray());
                comboBox.Text = selectedValue;
            }
            finally
            {
                comboBox.EndUpdate();
            }
        }

        private static void ConfigureCheckBox(CheckBox checkBox, string text, bool isChecked)
        {
            checkBox.Text = text;
            checkBox.Checked = isChecked;
            checkBox.AutoSize = true;
            checkBox.Margin = new Padding(3, 7, 3, 7);
        }

        private void SetAllRelationshipChecks(bool value)
        {
            _copyTaxonomy.Checked = value;
            _copyGeology.Checked = value;
            _copyProvenance.Checked = value;
            _copyAcquisition.Checked = value;
            _copyFieldSession.Checked = value;
        }

        /// <summary>
        /// Each call appends exactly one RowStyle, so RowStyles index n matches table row n. That
        /// match is what lets SetRowVisible resize a row by its recorded index. Returns the label
        /// so callers can recaption it per type.
        /// </summary>
        private static Label AddRow(TableLayoutPanel root, string label, Control control, int row, int height = 36)
        {
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            var labelControl = new Label
            {
                Text = label,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 8, 6)
            };
            root.Controls.Add(labelControl, 0, row);

            control.Dock = DockStyle.Fill;
            control.Margin = new Padding(0, 3, 0, 5);
            root.Controls.Add(control, 1, row);
            return labelControl;
        }

        /// <summary>
        /// Setting DialogResult to None cancels the close triggered by the OK button. The inventory
        /// check runs first and returns, so only one message appears per click. Both checks test
        /// only for blank text.
        /// </summary>
        private void Ok_Click(object? sender, EventArgs e)
        {
            if (_requireInventory && string.IsNullOrWhiteSpace(_inventory.Text))
            {
                MessageBox.Show(this, "Please enter an inventory number.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.None;
                return;
            }

            if (string.IsNullOrWhiteSpace(_componentType.Text))
            {
                MessageBox.Show(this, "Please enter a component type.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.None;
            }
        }

        private void ElementCategory_SelectionChangeCommitted(object? sender, EventArgs e)
            => RefreshDetailItems(clearIncompatible: true);

        private void ElementCategory_Leave(object? sender, EventArgs e)
            => RefreshDetailItems();

        private void AnatomicalElement_SelectionChangeCommitted(object? sender, EventArgs e)
            => InferCategoryFromDetail();

        private void SelectAll_Click(object? sender, EventArgs e) => SetAllRelationshipChecks(true);
    }
}
