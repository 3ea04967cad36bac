/*
 * Options page that shows a string-to-bool map as a two-column grid of panel name and a visible
 * flag. The map is found by reflection under the settings property PanelVisibility. The
 * constructor builds the grid and then loads the rows, so the page is ready as soon as it is
 * constructed. Every cell edit, added row or deleted row calls the supplied dirty callback. The
 * settings object is not changed until Apply rebuilds the map from the rows and writes it back.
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
    internal sealed class PanelVisibilityPage : IOptionsPage
    {
        private readonly DataGridView _grid = new DataGridView();
        private readonly object _settings;
        private readonly Action _dirty;
        /// <summary>
        /// Stays null when loading fails, which makes Apply do nothing. Otherwise it is the grid's
        /// data source, so user edits land directly in these rows.
        /// </summary>
        private BindingList<PanelVisibilityRow>? _rows;

        public PanelVisibilityPage(object settings, Action dirty) { _settings = settings; _dirty = dirty; BuildUi(); Load(); }
        public string Path => @"Fossil record\Panels visibility";
        public string Title => "Panels visibility";
        public string Description => "Show or hide panels in the specimen editor.";
        public Control GetControl() => _grid;
        public void Apply() { if (_rows == null) return; SetProp(_settings, "PanelVisibility", _rows); }

        private void BuildUi()
        {
            _grid.Dock = DockStyle.Fill;
            _grid.AllowUserToAddRows = true;
            _grid.AllowUserToDeleteRows = true;
            // Columns are defined by hand and bound through DataPropertyName to the row's Key and
            // Value properties, so renaming those properties breaks the binding.
            _grid.AutoGenerateColumns = false;
            _grid.RowHeadersVisible = false;
            _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Key", HeaderText = "Panel", FillWeight = 65 });
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "Value", HeaderText = "Visible", FillWeight = 35 });
            _grid.CellValueChanged += (_, _) => _dirty();
            _grid.UserAddedRow += (_, _) => _dirty();
            _grid.UserDeletedRow += (_, _) => _dirty();
        }
        private void Load()
        {
            // A missing, null or unsupported property disables the grid instead of showing an
            // empty editable list.
            if (!TryGet(_settings, "PanelVisibility", out var dict)) { _grid.Enabled = false; return; }
            // Rows are sorted by key ignoring case, so "alpha", "Beta" and "gamma" appear in that
            // order whatever order the dictionary held them in.
            _rows = new BindingList<PanelVisibilityRow>(dict.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase).Select(x => new PanelVisibilityRow { Key = x.Key, Value = x.Value }).ToList());
            _grid.DataSource = _rows;
        }
        private static bool TryGet(object owner, string property, out Dictionary<string, bool> dict)
        {
            dict = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            var prop = owner.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public);
            if (prop == null) return false;
            var raw = prop.GetValue(owner);
            if (raw == null) return false;
            switch (raw)
            {
                case Dictionary<string, bool> typed:
                    dict = new Dictionary<string, bool>(typed, StringComparer.OrdinalIgnoreCase);
                    return true;
                // Any other dictionary type is copied entry by entry. Keys come from ToString and
                // blank keys are dropped. Values that are not bool are parsed, so the string
                // "True" gives true, while "yes" or null gives false.
                case IDictionary anyDict:
                    foreach (DictionaryEntry e in anyDict)
                    {
                        var key = e.Key?.ToString();
                        if (string.IsNullOrWhiteSpace(key)) continue;
                        dict[key] = e.Value is bool b ? b : bool.TryParse(e.Value?.ToString(), out var parsed) && parsed;
                    }
                    return true;
            }
            return false;
        }
        private static bool SetProp(object owner, string property, IEnumerable<PanelVisibilityRow> rows)
        {
            var prop = owner.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public);
            if (prop == null) return false;
            var dict = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rows)
            {
                if (string.IsNullOrWhiteSpace(r.Key)) continue;
                // Keys are trimmed and compared ignoring case, so a later duplicate overwrites an
                // earlier one. For example, rows "Notes"=true then " notes"=false leave a single
                // entry keyed "Notes" holding false.
                dict[r.Key.Trim()] = r.Value;
            }
            // A property typed exactly as Dictionary<string,bool> is replaced with the new map.
            // Any other property holding a dictionary is cleared and refilled in place. A property
            // that holds neither is left untouched and false is returned.
            if (prop.PropertyType == typeof(Dictionary<string, bool>)) { prop.SetValue(owner, dict); return true; }
            if (prop.GetValue(owner) is IDictionary target) { target.Clear(); foreach (var kv in dict) target[kv.Key] = kv.Value; return true; }
            return false;
        }
        private sealed class PanelVisibilityRow
        {
            public string Key { get; set; } = "";
            public bool Value { get; set; }
        }
    }
}
