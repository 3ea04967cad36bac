/*
 * Builds a modal dialog from a caller-supplied list of FormField descriptions. The constructor
 * lays out one label and one editor per field in a two-column table, lets CreateEditor pick the
 * control from the field's kind, and records each field and editor pair under its key. OK runs
 * Accept, which keeps the dialog open while any required field reads back blank, and Cancel closes
 * it directly. After ShowDialog returns, GetText and the typed getters look up a key and read the
 * value back from whatever control CreateEditor made, so they depend on the control types chosen
 * there.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace CalteMex.UI.Geology
{
    /// <summary>Kind of editor a <see cref="FormField"/> gets in a <see cref="DynamicForm"/>.</summary>
    public enum CustomFieldKind
    {
        /// <summary>
        /// CreateEditor maps each kind to a control; Text and any kind it does not list get a
        /// single-line TextBox.
        /// </summary>
        Text,
        Multiline,
        Boolean,
        Choice,
        Lookup,
        MultiLookup,
        Decimal,
        Integer
    }

    /// <summary>One record a lookup field offers: the stored ID and the label shown for it.</summary>
    public sealed class LookupOption
    {
        public string Id { get; set; } = string.Empty;

        public string Label { get; set; } = string.Empty;

        /// <summary>
        /// Combo boxes and checked lists display this label, while the item itself carries the Id
        /// that GetText and GetSelectedIds return.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>One labelled field of a <see cref="DynamicForm"/> and its starting value.</summary>
    public sealed class FormField
    {
        /// <summary>
        /// Field keys are matched case-insensitively. A duplicate key replaces the earlier entry in
        /// the lookup, but both rows are still shown.
        /// </summary>
        public string Key { get; set; } = string.Empty;

        public string Label { get; set; } = string.Empty;

        public CustomFieldKind Kind { get; set; }

        /// <summary>
        /// The type expected depends on Kind: bool for Boolean, decimal for Decimal, int for
        /// Integer, and IEnumerable&lt;string&gt; of option IDs for MultiLookup. Text, Multiline,
        /// Choice and Lookup take any value converted with the invariant culture. A value of the
        /// wrong type leaves the editor empty or unchecked.
        /// </summary>
        public object? Value { get; set; }

        /// <summary>
        /// Adds " *" to the label and makes Accept refuse OK while GetText for this field is blank.
        /// </summary>
        public bool Required { get; set; }

        public string? HelpText { get; set; }

        /// <summary>
        /// Read only for Choice fields; LookupOptions is read only for Lookup and MultiLookup.
        /// </summary>
        public IReadOnlyList<string>? Choices { get; set; }

        public IReadOnlyList<LookupOption>? LookupOptions { get; set; }
    }

    /// <summary>
    /// Modal editor built from a list of fields. OK is refused while a required field is blank;
    /// the Get methods read the values back by field key once the dialog has closed.
    /// </summary>
    public sealed class DynamicForm : Form
    {
        /// <summary>
        /// Maps each field key, case-insensitively, to its description and the control that edits
        /// it; every getter and Accept read through it.
        /// </summary>
        private readonly Dictionary<string, (FormField Field, Control Editor)> _editors = new(StringComparer.OrdinalIgnoreCase);

        public DynamicForm(string title, IEnumerable<FormField> fields)
        {
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;
            Width = 640;
            Height = 560;

            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                AutoScroll = true,
                Padding = new Padding(10)
            };
            // Labels get a fixed 170-pixel column and editors take all the remaining width.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            var toolTip = new ToolTip();
            // A null field list gives a form with only the buttons.
            foreach (var field in fields ?? Enumerable.Empty<FormField>())
            {
                var label = new Label
                {
                    Text = field.Label + (field.Required ? " *" : string.Empty),
                    AutoSize = true,
                    Anchor = AnchorStyles.Left | AnchorStyles.Top,
                    Margin = new Padding(0, 6, 6, 0)
                };
                var editor = CreateEditor(field);
                editor.Dock = DockStyle.Fill;
                if (!string.IsNullOrWhiteSpace(field.HelpText))
                {
                    toolTip.SetToolTip(label, field.HelpText);
                    toolTip.SetToolTip(editor, field.HelpText);
                }

                table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                // Each pair is placed at the current RowCount before it is incremented, so the
                // field at zero-based position n lands in row n.
                table.Controls.Add(label, 0, table.RowCount);
                table.Controls.Add(editor, 1, table.RowCount);
                table.RowCount++;
                _editors[field.Key] = (field, editor);
            }

            var ok = new Button { Text = "OK", Width = 90 };
            var cancel = new Button { Text = "Cancel", Width = 90, DialogResult = DialogResult.Cancel };
            // OK has no DialogResult of its own, so clicking it does not close the form; only
            // Accept sets OK after validation. Cancel carries DialogResult.Cancel and closes
            // straight away.
            ok.Click += (_, _) => Accept();
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                Height = 42,
                Padding = new Padding(8)
            };
            // With right-to-left flow the first control added is the rightmost, so Cancel sits at
            // the right with OK to its left.
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);

            // The bottom-docked button panel, added last, is laid out first, so the filled table
            // takes only the space above it.
            Controls.Add(table);
            Controls.Add(buttons);
            // Pressing Enter clicks OK and still goes through Accept's required-field check.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>Trimmed text; for a lookup the selected ID, for a choice the selected name.</summary>
        public string GetText(string key)
        {
            // The Lookup case must come before the general ComboBox case so that lookups return
            // the option Id rather than its label. A checkbox reads "True" or "False", so a
            // required Boolean field never counts as blank.
            var (field, editor) = Editor(key);
            switch (editor)
            {
                case CheckBox box:
                    return box.Checked.ToString(CultureInfo.InvariantCulture);
                case ComboBox combo when field.Kind == CustomFieldKind.Lookup:
                    return (combo.SelectedItem as LookupOption)?.Id ?? string.Empty;
                case ComboBox combo:
                    return (combo.SelectedItem?.ToString() ?? combo.Text ?? string.Empty).Trim();
                case CheckedListBox list:
                    // Multi-lookup IDs are joined with "; ". For example, checked IDs "a" and "b"
                    // give "a; b", and no checks give an empty string, so a required multi-lookup
                    // needs at least one check.
                    return string.Join("; ", list.CheckedItems.OfType<LookupOption>().Select(x => x.Id));
                default:
                    return (editor.Text ?? string.Empty).Trim();
            }
        }

        /// <summary>As <see cref="GetText"/>, but null when the field is blank.</summary>
        public string? GetOptionalText(string key)
        {
            var text = GetText(key);
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }

        public bool GetBoolean(string key)
        {
            // Returns false for any editor that is not a checkbox; an unknown key throws in
            // Editor.
            return Editor(key).Editor is CheckBox box && box.Checked;
        }

        /// <summary>Null when blank; text that is not a number throws <see cref="FormatException"/>.</summary>
        public decimal? GetDecimal(string key)
        {
            var text = GetText(key);
            if (string.IsNullOrWhiteSpace(text)) return null;
            // The invariant culture is tried first and the current culture only when that fails.
            // For example, "2.5" parses as 2.5 at the first attempt.
            if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
                || decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value))
                return value;
            throw new FormatException($"{Editor(key).Field.Label} must be a number.");
        }

        /// <summary>Null when blank; text that is not a whole number throws <see cref="FormatException"/>.</summary>
        public int? GetInt(string key)
        {
            var text = GetText(key);
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Only the invariant culture is used, and NumberStyles.Integer allows surrounding
            // spaces and a sign but no group separators, so "1,000" throws.
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                return value;
            throw new FormatException($"{Editor(key).Field.Label} must be a whole number.");
        }

        /// <summary>IDs of the checked options of a multi-lookup field, in option order.</summary>
        public IEnumerable<string> GetSelectedIds(string key)
        {
            // The checked IDs are copied into a list. An editor that is not a checked list gives
            // an empty sequence.
            return Editor(key).Editor is CheckedListBox list
                ? list.CheckedItems.OfType<LookupOption>().Select(x => x.Id).ToList()
                : Enumerable.Empty<string>();
        }

        private (FormField Field, Control Editor) Editor(string key)
        {
            // Every getter funnels through here, so asking for a key the form was not built with
            // throws instead of returning a blank value.
            if (!_editors.TryGetValue(key, out var entry))
                throw new KeyNotFoundException($"The form has no field '{key}'.");
            return entry;
        }

        private void Accept()
        {
            // FirstOrDefault over value tuples yields a default tuple whose Field is null when
            // nothing is missing, which is what the following null check detects.
            var missing = _editors.Values.FirstOrDefault(x => x.Field.Required && string.IsNullOrWhiteSpace(GetText(x.Field.Key)));
            if (missing.Field != null)
            {
                MessageBox.Show(this, $"{missing.Field.Label} is required.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Moves focus to the first blank required editor found and returns, so the dialog
                // stays open.
                missing.Editor.Focus();
                return;
            }

            // Setting OK makes ShowDialog return OK, which tells callers the Get methods now hold
            // validated input.
            DialogResult = DialogResult.OK;
            Close();
        }

        private static Control CreateEditor(FormField field)
        {
            switch (field.Kind)
            {
                case CustomFieldKind.Boolean:
                    // Any Value that is not a bool leaves the box unchecked.
                    return new CheckBox { Checked = field.Value is bool flag && flag, AutoSize = true };
                case CustomFieldKind.Choice:
                {
                    var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                    foreach (var choice in field.Choices ?? Array.Empty<string>())
                        combo.Items.Add(choice);
                    var current = Convert.ToString(field.Value, CultureInfo.InvariantCulture);
                    // The current value is matched case-insensitively. With no match the first
                    // choice is selected, so a Choice field that has choices never reads blank.
                    combo.SelectedItem = combo.Items.Cast<string>().FirstOrDefault(x => string.Equals(x, current, StringComparison.OrdinalIgnoreCase));
                    if (combo.SelectedIndex < 0 && combo.Items.Count > 0)
                        combo.SelectedIndex = 0;
                    return combo;
                }
                case CustomFieldKind.Lookup:
                {
                    var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                    // An empty-Id "(none)" entry always comes first and is selected when Value
                    // matches no option. GetText then returns an empty string, so a required
                    // lookup fails until a real option is picked.
                    combo.Items.Add(new LookupOption { Id = string.Empty, Label = "(none)" });
                    foreach (var option in field.LookupOptions ?? Array.Empty<LookupOption>())
                        combo.Items.Add(option);
                    var current = Convert.ToString(field.Value, CultureInfo.InvariantCulture);
                    combo.SelectedItem = combo.Items.Cast<LookupOption>().FirstOrDefault(x => string.Equals(x.Id, current, StringComparison.OrdinalIgnoreCase))
                                         ?? combo.Items[0];
                    return combo;
                }
                case CustomFieldKind.MultiLookup:
                {
                    var list = new CheckedListBox { CheckOnClick = true, Height = 110, IntegralHeight = false };
                    // Value must be an IEnumerable<string> of IDs. A single string is
                    // IEnumerable<char>, not IEnumerable<string>, so it checks nothing.
                    var selected = new HashSet<string>(field.Value as IEnumerable<string> ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                    foreach (var option in field.LookupOptions ?? Array.Empty<LookupOption>())
                        list.Items.Add(option, selected.Contains(option.Id));
                    return list;
                }
                case CustomFieldKind.Multiline:
                    return new TextBox { Multiline = true, AcceptsReturn = true, Height = 80, ScrollBars = ScrollBars.Vertical, Text = Convert.ToString(field.Value, CultureInfo.InvariantCulture) ?? string.Empty };
                case CustomFieldKind.Decimal:
                    // The format keeps up to eight decimal places and drops trailing zeros; for
                    // example, 2.50m is shown as "2.5".
                    return new TextBox { Text = field.Value is decimal number ? number.ToString("0.########", CultureInfo.InvariantCulture) : string.Empty };
                case CustomFieldKind.Integer:
                    return new TextBox { Text = field.Value is int whole ? whole.ToString(CultureInfo.InvariantCulture) : string.Empty };
                default:
                    return new TextBox { Text = Convert.ToString(field.Value, CultureInfo.InvariantCulture) ?? string.Empty };
            }
        }
    }
}
