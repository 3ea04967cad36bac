/*
 * Options page that shows tooltip messages as a grid of key and message text. The messages are a
 * string-to-string map read by reflection from the settings property TooltipMessage. The
 * constructor builds the grid and binds the rows. Each cell edit, added row or deleted row calls
 * the dirty callback. The settings object changes only when Apply converts the rows back into a
 * map. Messages are stored as entered, whether plain text or RTF, with no parsing or checking
 * here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CalteMex.UI;

namespace CalteMex.GeneralSettings2
{
    internal sealed class TooltipsPage : IOptionsPage
    {
        private readonly DataGridView _grid = new DataGridView();
        private readonly object _settings;
        private readonly Action _dirty;
        /// <summary>
        /// Null after a failed load, in which case Apply writes nothing.
        /// </summary>
        private BindingList<TooltipRow>? _rows;

        public TooltipsPage(object settings, Action dirty) { _settings = settings; _dirty = dirty; BuildUi(); Load(); }
        public string Path => @"Fossil record\Tooltips";
        public string Title => "Tooltips";
        public string Description => "Tooltip messages shown in the specimen editor. Supports plain text or RTF.";
        public Control GetControl() => _grid;
        public void Apply() { if (_rows == null) return; SetProp(_settings, "TooltipMessage", _rows); }

        private void BuildUi()
        {
            _grid.Dock = DockStyle.Fill;
            _grid.AllowUserToAddRows = true;
            _grid.AllowUserToDeleteRows = true;
            _grid.AutoGenerateColumns = false;
            _grid.RowHeadersVisible = false;
            _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // Row heights follow the wrapped message text of the displayed rows, so long messages
            // span several lines.
            _grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCellsExceptHeaders;
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Key", HeaderText = "Key", FillWeight = 30 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = "Value",
                HeaderText = "Message (RTF or text)",
                FillWeight = 70,
                DefaultCellStyle = new DataGridViewCellStyle { WrapMode = DataGridViewTriState.True }
            });
            _grid.CellValueChanged += (_, _) => _dirty();
            _grid.UserAddedRow += (_, _) => _dirty();
            _grid.UserDeletedRow += (_, _) => _dirty();
        }
        private void Load()
        {
            // Disables the grid when the property is absent, null or not a dictionary.
            if (!TryGet(_settings, "TooltipMessage", out var dict)) { _grid.Enabled = false; return; }
            // Rows are ordered by key ignoring case, whatever order the stored dictionary has.
            _rows = new BindingList<TooltipRow>(dict.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase).Select(x => new TooltipRow { Key = x.Key, Value = x.Value }).ToList());
            _grid.DataSource = _rows;
        }
        private static bool TryGet(object owner, string property, out Dictionary<string, string> dict)
        {
            dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var prop = owner.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public);
            if (prop == null) return false;
            var raw = prop.GetValue(owner);
            if (raw == null) return false;
            switch (raw)
            {
                case Dictionary<string, string> typed:
                    // The copy uses a case-insensitive comparer whatever comparer the source
                    // dictionary uses.
                    dict = new Dictionary<string, string>(typed, StringComparer.OrdinalIgnoreCase);
                    return true;
                case IDictionary anyDict:
                    foreach (DictionaryEntry entry in anyDict)
                    {
                        var key = entry.Key?.ToString();
                        if (string.IsNullOrWhiteSpace(key)) continue;
                        // Non-string values become text through ToString, and null values become
                        // empty strings. Blank keys are skipped.
                        dict[key] = entry.Value?.ToString() ?? "";
                    }
                    return true;
            }
            return false;
        }
        private static bool SetProp(object owner, string property, IEnumerable<TooltipRow> rows)
        {
            var prop = owner.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public);
            if (prop == null) return false;
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                if (string.IsNullOrWhiteSpace(row.Key)) continue;
                // Trimmed keys collide ignoring case, and the later row's message wins. For
                // example, rows "Help" and "help " yield one entry keyed "Help" that holds the
                // second message.
                dict[row.Key.Trim()] = row.Value ?? "";
            }
            // A property typed exactly as Dictionary<string,string> gets the new map. Other
            // dictionary values are cleared and refilled in place. Otherwise false is returned and
            // nothing changes.
            if (prop.PropertyType == typeof(Dictionary<string, string>)) { prop.SetValue(owner, dict); return true; }
            if (prop.GetValue(owner) is IDictionary target) { target.Clear(); foreach (var kv in dict) target[kv.Key] = kv.Value; return true; }
            return false;
        }
        private sealed class TooltipRow
        {
            public string Key { get; set; } = "";
            public string Value { get; set; } = "";
        }
    }
}
