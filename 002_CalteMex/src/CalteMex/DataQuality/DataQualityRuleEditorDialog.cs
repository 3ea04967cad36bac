/*
 * Hosts a modal editor for one data quality rule, showing its name, flags and violation text plus
 * two grids of IF conditions and THEN requirements. The constructor builds the controls, copies
 * the incoming rule into them through BindRule, and registers the form for theming. Each grid row
 * is kept consistent by RefreshConditionRow, which runs when a Field, Operator or Compare-to cell
 * changes and again for every row once the form is shown. Save and Test both rebuild a fresh rule
 * from the controls and validate it. Save publishes it through ResultRule, and Test runs it off
 * the UI thread and shows the violations it finds.
 */
namespace CalteMex.DataQuality
{
    public sealed class DataQualityRuleEditorDialog : Form
    {
        /// <summary>
        /// Source of the values bound into the controls. Only its Id is carried over into rules
        /// built from the editor, so a saved rule keeps the identity of the one being edited.
        /// </summary>
        private readonly DataQualityRule _working;
        private readonly string _fossilsFolder;
        private readonly bool _readOnly;
        /// <summary>
        /// When true, OnShown starts a rule test as soon as the dialog appears.
        /// </summary>
        private readonly bool _openWithTest;
        /// <summary>
        /// May be null; it is passed unchanged to DataQualityRuleEngine.TestRule.
        /// </summary>
        private readonly Collections.CollectionPaths _collectionPaths;

        private readonly TextBox _name = new();
        private readonly CheckBox _enabled = new() { Text = "Enabled", AutoSize = true };
        private readonly ComboBox _severity = new() { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox _message = new() { Multiline = true, AcceptsReturn = true, Height = 58, ScrollBars = ScrollBars.Vertical };
        private readonly ComboBox _conditionMatch = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
        private readonly ComboBox _requirementMatch = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
        private readonly DataGridView _conditions = new();
        private readonly DataGridView _requirements = new();
        private readonly Button _testButton = new() { Text = "Test Rule", AutoSize = true };
        private readonly Button _okButton = new() { Text = "Save", AutoSize = true };
        /// <summary>
        /// Field choices shared by both grids' Field and Other field combo columns. Value is the
        /// catalog field id and Text is its full display name, so grid cells hold ids.
        /// </summary>
        private readonly List<ChoiceItem> _fieldChoices;
        /// <summary>
        /// One entry per DataQualityOperator member. Value is the enum name, which
        /// RefreshConditionRow and ReadConditions parse back with Enum.TryParse.
        /// </summary>
        private readonly List<ChoiceItem> _operatorChoices;
        private readonly List<ChoiceItem> _comparisonChoices = new()
        {
            new ChoiceItem(DataQualityComparisonSource.Literal.ToString(), "Value"),
            new ChoiceItem(DataQualityComparisonSource.Field.ToString(), "Field")
        };

        /// <summary>
        /// Stays null unless Save passes validation, so callers should read it only after a
        /// DialogResult of OK.
        /// </summary>
        public DataQualityRule? ResultRule { get; private set; }

        public DataQualityRuleEditorDialog(DataQualityRule rule, string fossilsFolder, bool readOnly, bool openWithTest = false, Collections.CollectionPaths? collectionPaths = null)
        {
            _working = rule ?? throw new ArgumentNullException(nameof(rule));
            _fossilsFolder = fossilsFolder ?? throw new ArgumentNullException(nameof(fossilsFolder));
            _readOnly = readOnly;
            _openWithTest = openWithTest;
            _collectionPaths = collectionPaths;
            Text = _readOnly ? "Data Quality Rule — Read-only" : "Data Quality Rule Editor";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(1060, 680);
            Size = new Size(1260, 820);
            // Built before BuildUi because ConfigureGrid binds these lists as combo column data
            // sources.
            _fieldChoices = DataQualityFieldCatalog.All.Select(field => new ChoiceItem(field.Id, field.FullDisplayName)).ToList();
            _operatorChoices = Enum.GetValues<DataQualityOperator>().Select(op => new ChoiceItem(op.ToString(), DataQualityRuleEngine.OperatorText(op))).ToList();

            BuildUi();
            BindRule();
            Theming.ApplicationThemeManager.Register(this);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Rows bound in the constructor get their per-cell read-only state and cell cleanup
            // only here, one RefreshConditionRow call per row.
            FitGridsToContent();
            if (_openWithTest)
            {
                // BeginInvoke queues the test until after the shown handling finishes, so the
                // results dialog opens over an editor that is already visible.
                BeginInvoke(new Action(async () => await TestRuleAsync()));
            }
        }

        private void BuildUi()
        {
            // Seven rows from top to bottom: name 40 px, flags 42, violation text 78, the two grid
            // sections splitting the remaining height 50/50, a note 34, and buttons 50.
            TableLayoutPanel root = new()
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12),
                ColumnCount = 1,
                RowCount = 7
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));

            TableLayoutPanel header = new() { Dock = DockStyle.Fill, ColumnCount = 2 };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.Controls.Add(new Label { Text = "Rule name:", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            _name.Dock = DockStyle.Fill;
            header.Controls.Add(_name, 1, 0);

            FlowLayoutPanel flags = new() { Dock = DockStyle.Fill, WrapContents = false };
            flags.Controls.Add(_enabled);
            flags.Controls.Add(new Label { Text = "Severity:", AutoSize = true, Margin = new Padding(20, 7, 5, 0) });
            _severity.Width = 160;
            _severity.DataSource = Enum.GetValues<DataQualitySeverity>();
            flags.Controls.Add(_severity);
            flags.Controls.Add(new Label { Text = "Phase 3: rules can also use loan, location, structure, stratigraphy, and inventory values resolved across the collection.", AutoSize = true, Margin = new Padding(24, 7, 0, 0) });

            TableLayoutPanel violation = new() { Dock = DockStyle.Fill, ColumnCount = 2 };
            violation.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115));
            violation.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            violation.Controls.Add(new Label { Text = "Violation text:", Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft, Padding = new Padding(0, 5, 0, 0) }, 0, 0);
            _message.Dock = DockStyle.Fill;
            violation.Controls.Add(_message, 1, 0);

            // Columns must exist before BindRule adds rows, because rows are added by positional
            // cell values.
            ConfigureGrid(_conditions);
            ConfigureGrid(_requirements);
            root.Controls.Add(header, 0, 0);
            root.Controls.Add(flags, 0, 1);
            root.Controls.Add(violation, 0, 2);
            root.Controls.Add(BuildRuleSection("IF — trigger conditions", _conditions, _conditionMatch, "When"), 0, 3);
            root.Controls.Add(BuildRuleSection("THEN — expected requirements", _requirements, _requirementMatch, "Require"), 0, 4);
            root.Controls.Add(new Label { Text = "Rule violations are reported only. CalteMex never modifies specimen records automatically.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 5);

            // RightToLeft places the first control added at the right edge, so the order is
            // Cancel, then Save, Test and Help moving leftwards.
            FlowLayoutPanel buttons = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            Button cancel = new() { Text = _readOnly ? "Close" : "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
            _okButton.Text = _readOnly ? "Close" : "Save";
            // When editable, None keeps a click from closing the form; SaveAndClose sets
            // DialogResult itself only after validation passes.
            _okButton.DialogResult = _readOnly ? DialogResult.Cancel : DialogResult.None;
            buttons.Controls.Add(cancel);
            if (!_readOnly)
            {
                buttons.Controls.Add(_okButton);
            }
            // Test is added even in read-only mode, so a rule can be tried without being editable.
            buttons.Controls.Add(_testButton);
            buttons.Controls.Add(DataQualityForms.HelpButtonFactory.CreateHelpButton(this, CalteMex.Help.WinForms.HelpContextIds.DataQualityRuleEditor, "Data Quality Rule Editor help"));
            root.Controls.Add(buttons, 0, 6);

            Controls.Add(root);
            CancelButton = cancel;
            if (!_readOnly)
            {
                AcceptButton = _okButton;
            }

            _okButton.Click += (_, _) => SaveAndClose();
            // The async lambda lets the UI stay responsive while TestRuleAsync awaits the
            // background run.
            _testButton.Click += async (_, _) => await TestRuleAsync();

            if (_readOnly)
            {
                _name.ReadOnly = true;
                _enabled.Enabled = false;
                _severity.Enabled = false;
                _message.ReadOnly = true;
                _conditionMatch.Enabled = false;
                _requirementMatch.Enabled = false;
                _conditions.ReadOnly = true;
                _requirements.ReadOnly = true;
            }
        }

        private Control BuildRuleSection(string title, DataGridView grid, ComboBox matchMode, string verb)
        {
            GroupBox group = new() { Text = title, Dock = DockStyle.Fill, Padding = new Padding(8) };
            TableLayoutPanel panel = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            panel.Controls.Add(grid, 0, 0);

            // Both match combos list every DataQualityMatchMode value, so BindRule can select the
            // rule's value directly.
            matchMode.DataSource = Enum.GetValues<DataQualityMatchMode>();

            FlowLayoutPanel tools = new() { Dock = DockStyle.Fill, WrapContents = false };
            Button add = new() { Text = "Add", AutoSize = true, Enabled = !_readOnly };
            Button remove = new() { Text = "Remove", AutoSize = true, Enabled = !_readOnly };
            // The Add button is wired to the grid it sits under, so the same method serves
            // conditions and requirements.
            add.Click += (_, _) => AddCondition(grid);
            remove.Click += (_, _) =>
            {
                // ToArray takes a snapshot because removing rows changes SelectedRows while it is
                // being enumerated.
                foreach (DataGridViewRow row in grid.SelectedRows.Cast<DataGridViewRow>().ToArray())
                {
                    if (!row.IsNewRow)
                    {
                        grid.Rows.Remove(row);
                    }
                }
            };
            tools.Controls.Add(add);
            tools.Controls.Add(remove);
            tools.Controls.Add(new Label { Text = verb + ":", AutoSize = true, Margin = new Padding(16, 7, 5, 0) });
            tools.Controls.Add(matchMode);
            tools.Controls.Add(new Label { Text = "All = AND   •   Any = OR", AutoSize = true, Margin = new Padding(10, 7, 0, 0) });
            panel.Controls.Add(tools, 0, 1);
            group.Controls.Add(panel);
            return group;
        }

        private void ConfigureGrid(DataGridView grid)
        {
            grid.Dock = DockStyle.Fill;
            // Rows come only from Add and BindRule, so every row starts from known defaults and
            // passes through RefreshConditionRow.
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = true;
            grid.AutoGenerateColumns = false;
            // Suppresses the default error dialog when a combo cell holds a value missing from its
            // choice list.
            grid.DataError += (_, e) => { e.ThrowException = false; };

            grid.Columns.Add(new DataGridViewComboBoxColumn
            {
                Name = "Field",
                HeaderText = "Field",
                DataSource = _fieldChoices,
                DisplayMember = nameof(ChoiceItem.Text),
                ValueMember = nameof(ChoiceItem.Value),
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                MinimumWidth = 210,
                FlatStyle = FlatStyle.Flat
            });
            grid.Columns.Add(new DataGridViewComboBoxColumn
            {
                Name = "Operator",
                HeaderText = "Operator",
                DataSource = _operatorChoices,
                DisplayMember = nameof(ChoiceItem.Text),
                ValueMember = nameof(ChoiceItem.Value),
                Width = 175,
                FlatStyle = FlatStyle.Flat
            });
            grid.Columns.Add(new DataGridViewComboBoxColumn
            {
                Name = "Comparison",
                HeaderText = "Compare to",
                DataSource = _comparisonChoices,
                DisplayMember = nameof(ChoiceItem.Text),
                ValueMember = nameof(ChoiceItem.Value),
                Width = 95,
                FlatStyle = FlatStyle.Flat
            });
            // Holds the single comparison value, or the lower bound when the operator is
            // BetweenInclusive.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Value", HeaderText = "Value / lower bound", Width = 160 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Value2", HeaderText = "Upper bound", Width = 125 });
            grid.Columns.Add(new DataGridViewComboBoxColumn
            {
                Name = "CompareField",
                HeaderText = "Other field",
                DataSource = _fieldChoices,
                DisplayMember = nameof(ChoiceItem.Text),
                ValueMember = nameof(ChoiceItem.Value),
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                MinimumWidth = 190,
                FlatStyle = FlatStyle.Flat
            });

            // Commits combo edits right away, so CellValueChanged fires on selection instead of
            // only when the cell loses focus. Without this, locking and clearing would lag until
            // the user left the cell.
            grid.CurrentCellDirtyStateChanged += (_, _) =>
            {
                if (grid.IsCurrentCellDirty)
                {
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };
            grid.CellValueChanged += (_, e) =>
            {
                // Only these three columns affect which cells are editable; typing in Value or
                // Value2 does not trigger a refresh.
                if (e.RowIndex >= 0 && grid.Columns[e.ColumnIndex].Name is "Field" or "Operator" or "Comparison")
                {
                    RefreshConditionRow(grid, e.RowIndex);
                }
            };
        }

        private void BindRule()
        {
            _name.Text = _working.Name;
            _enabled.Checked = _working.Enabled;
            // SelectedItem matches the boxed enum value against the data source built from
            // Enum.GetValues.
            _severity.SelectedItem = _working.Severity;
            _conditionMatch.SelectedItem = _working.ConditionMatch;
            _requirementMatch.SelectedItem = _working.RequirementMatch;
            _message.Text = _working.Message;
            BindConditions(_conditions, _working.Conditions);
            BindConditions(_requirements, _working.Requirements);
        }

        /// <summary>
        /// Cell order must match the column order from ConfigureGrid: Field, Operator, Comparison,
        /// Value, Value2, CompareField.
        /// </summary>
        private static void BindConditions(DataGridView grid, IEnumerable<DataQualityRuleCondition> conditions)
        {
            grid.Rows.Clear();
            foreach (DataQualityRuleCondition condition in conditions)
            {
                // A blank CompareFieldId becomes null so the Other field combo shows no selection
                // rather than an id it cannot find.
                grid.Rows.Add(condition.FieldId, condition.Operator.ToString(), condition.ComparisonSource.ToString(), condition.Value, condition.Value2, string.IsNullOrWhiteSpace(condition.CompareFieldId) ? null : condition.CompareFieldId);
            }
        }

        private void AddCondition(DataGridView grid)
        {
            // New rows start on the first catalog field with Equals against a literal value; the
            // refresh then applies that operator's cell locks.
            string firstField = DataQualityFieldCatalog.All.First().Id;
            int row = grid.Rows.Add(firstField, DataQualityOperator.Equals.ToString(), DataQualityComparisonSource.Literal.ToString(), string.Empty, string.Empty, null);
            RefreshConditionRow(grid, row);
        }

        private void FitGridsToContent()
        {
            foreach (DataGridView grid in new[] { _conditions, _requirements })
            {
                for (int i = 0; i < grid.Rows.Count; i++)
                {
                    RefreshConditionRow(grid, i);
                }
            }
        }

        /// <summary>
        /// This keeps a row consistent. The operator must be allowed for the field's type, or it
        /// falls back to Equals. An unknown field id leaves the operator as it is. Example:
        /// choosing IsEmpty clears and locks Value, Value2 and Compare to.
        /// </summary>
        private void RefreshConditionRow(DataGridView grid, int row)
        {
            if (row < 0 || row >= grid.Rows.Count)
            {
                return;
            }
            DataGridViewRow current = grid.Rows[row];
            string fieldId = current.Cells["Field"].Value?.ToString() ?? string.Empty;
            // A missing operator cell is read as Equals. If parsing fails, op keeps the enum's
            // default value.
            Enum.TryParse(current.Cells["Operator"].Value?.ToString() ?? DataQualityOperator.Equals.ToString(), out DataQualityOperator op);
            if (DataQualityFieldCatalog.TryGet(fieldId, out DataQualityFieldDefinition field) &&
                !DataQualityRuleEngine.GetAllowedOperators(field.FieldType).Contains(op))
            {
                op = DataQualityOperator.Equals;
                current.Cells["Operator"].Value = op.ToString();
            }

            bool unary = op is DataQualityOperator.IsEmpty or DataQualityOperator.IsNotEmpty;
            bool between = op == DataQualityOperator.BetweenInclusive;
            Enum.TryParse(current.Cells["Comparison"].Value?.ToString() ?? DataQualityComparisonSource.Literal.ToString(), out DataQualityComparisonSource comparisonSource);
            // A range needs two literal bounds, so Between forces Compare to back to Value.
            // Example: Between with Field selected becomes Literal, CompareField is cleared, and
            // Value and Value2 stay editable.
            if (between && comparisonSource == DataQualityComparisonSource.Field)
            {
                comparisonSource = DataQualityComparisonSource.Literal;
                current.Cells["Comparison"].Value = comparisonSource.ToString();
            }

            bool compareField = !unary && !between && comparisonSource == DataQualityComparisonSource.Field;
            // In read-only mode every cell stays locked whatever the operator.
            current.Cells["Comparison"].ReadOnly = _readOnly || unary || between;
            current.Cells["Value"].ReadOnly = _readOnly || unary || compareField;
            current.Cells["Value2"].ReadOnly = _readOnly || !between;
            current.Cells["CompareField"].ReadOnly = _readOnly || !compareField;
            if (unary)
            {
                current.Cells["Value"].Value = string.Empty;
                current.Cells["Value2"].Value = string.Empty;
                current.Cells["CompareField"].Value = null;
            }
            else if (compareField)
            {
                current.Cells["Value"].Value = string.Empty;
                current.Cells["Value2"].Value = string.Empty;
                // Example: Equals compared to a field with Other field empty defaults it to the
                // first catalog field whose type matches this row's field, or Text when the field
                // id is unknown. An existing choice is kept.
                current.Cells["CompareField"].Value ??= DataQualityFieldCatalog.All.First(f => f.FieldType == (field?.FieldType ?? DataQualityFieldType.Text)).Id;
            }
            else
            {
                current.Cells["CompareField"].Value = null;
                // Value2 is kept only for Between and cleared for every other literal comparison.
                if (!between)
                {
                    current.Cells["Value2"].Value = string.Empty;
                }
            }
        }

        /// <summary>
        /// Builds a new object on each call, so later edits never reach a rule already stored in
        /// ResultRule or passed to a test.
        /// </summary>
        private DataQualityRule BuildRuleFromEditor()
        {
            DataQualityRule rule = new()
            {
                Id = _working.Id,
                Name = _name.Text.Trim(),
                Enabled = _enabled.Checked,
                Severity = _severity.SelectedItem is DataQualitySeverity severity ? severity : DataQualitySeverity.Warning,
                Message = _message.Text.Trim(),
                ConditionMatch = _conditionMatch.SelectedItem is DataQualityMatchMode conditionMatch ? conditionMatch : DataQualityMatchMode.All,
                RequirementMatch = _requirementMatch.SelectedItem is DataQualityMatchMode requirementMatch ? requirementMatch : DataQualityMatchMode.All,
                Conditions = ReadConditions(_conditions),
                Requirements = ReadConditions(_requirements)
            };
            return rule;
        }

        /// <summary>
        /// Reads every row with no filtering, so rows with an empty field id still appear.
        /// Rejecting them is left to DataQualityRuleEngine.Validate. Missing text cells become
        /// empty strings and all text is trimmed.
        /// </summary>
        private static List<DataQualityRuleCondition> ReadConditions(DataGridView grid)
        {
            List<DataQualityRuleCondition> values = new();
            foreach (DataGridViewRow row in grid.Rows)
            {
                string fieldId = row.Cells["Field"].Value?.ToString() ?? string.Empty;
                Enum.TryParse(row.Cells["Operator"].Value?.ToString() ?? DataQualityOperator.Equals.ToString(), out DataQualityOperator op);
                Enum.TryParse(row.Cells["Comparison"].Value?.ToString() ?? DataQualityComparisonSource.Literal.ToString(), out DataQualityComparisonSource comparisonSource);
                values.Add(new DataQualityRuleCondition
                {
                    FieldId = fieldId,
                    Operator = op,
                    ComparisonSource = comparisonSource,
                    Value = row.Cells["Value"].Value?.ToString()?.Trim() ?? string.Empty,
                    Value2 = row.Cells["Value2"].Value?.ToString()?.Trim() ?? string.Empty,
                    CompareFieldId = row.Cells["CompareField"].Value?.ToString()?.Trim() ?? string.Empty
                });
            }
            return values;
        }

        private void SaveAndClose()
        {
            DataQualityRule candidate = BuildRuleFromEditor();
            // A non-blank string from Validate is treated as an error message; a blank or null
            // result means the rule can be saved.
            string validation = DataQualityRuleEngine.Validate(candidate);
            if (!string.IsNullOrWhiteSpace(validation))
            {
                MessageBox.Show(this, validation, "Data Quality Rule", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The dialog stays open so the user can correct the rule.
                return;
            }
            ResultRule = candidate;
            DialogResult = DialogResult.OK;
            Close();
        }

        private async Task TestRuleAsync()
        {
            DataQualityRule candidate = BuildRuleFromEditor();
            // Only this fresh copy is forced on, so a disabled rule can still be tested while the
            // Enabled checkbox and any saved rule stay unchanged.
            candidate.Enabled = true;
            string validation = DataQualityRuleEngine.Validate(candidate);
            if (!string.IsNullOrWhiteSpace(validation))
            {
                MessageBox.Show(this, validation, "Test Data Quality Rule", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Disabling the button stops overlapping test runs. The finally block turns it back on
            // even if the run throws.
            _testButton.Enabled = false;
            Cursor = Cursors.WaitCursor;
            try
            {
                // The engine call runs on a thread-pool thread. The await resumes on the UI
                // thread, which lets the results form be created and shown here.
                IReadOnlyList<DataQualityRuleViolation> violations = await Task.Run(() => DataQualityRuleEngine.TestRule(candidate, _fossilsFolder, _collectionPaths));
                using DataQualityForms.RuleTestResultsForm dialog = new(candidate.Name, violations);
                dialog.ShowDialog(this);
            }
            catch (Exception ex)
            {
                // Any failure from the run or the results dialog is shown as its message and does
                // not close the editor.
                MessageBox.Show(this, ex.Message, "Test Data Quality Rule", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
                _testButton.Enabled = true;
            }
        }

        /// <summary>
        /// Pairs the stored value, an id or enum name, with the display text for combo columns
        /// bound through ValueMember and DisplayMember.
        /// </summary>
        private sealed record ChoiceItem(string Value, string Text);
    }
}
