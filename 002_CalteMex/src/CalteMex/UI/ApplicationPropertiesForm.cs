/*
 * Builds a settings dialog in code with three tabs. The first is a PropertyGrid bound directly to
 * the settings object. The other two are editable grids for a string-to-bool "PanelVisibility" and
 * a string-to-string "TooltipMessage" dictionary, both found by reflection. The constructor builds
 * the controls first, then LoadSettings copies each dictionary into a sorted BindingList of row
 * objects, so grid edits touch only those lists. Apply and OK rebuild dictionaries from the rows
 * and write them back, then save through AppSettingsStore: directly for an AppSettings instance,
 * otherwise through a reflected static Save method. Cancel writes nothing back, though
 * PropertyGrid edits have already changed the settings object in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace CalteMex.UI
{
    /// <summary>
    /// Programmatic UI form for editing application settings without WinForms Designer.
    /// </summary>
    public sealed class ApplicationPropertiesForm : Form
    {
        /// <summary>
        /// The object being edited, shared by the PropertyGrid and every reflection helper; it is
        /// typed as object so any type exposing the expected property names works, while an
        /// AppSettings instance takes the direct save path.
        /// </summary>
        private readonly object _settings;

        // Tabs
        private readonly TabControl _tabs = new TabControl();

        // PropertyGrid and helper grids
        private readonly PropertyGrid _pg = new PropertyGrid();

        // Panels visibility
        private readonly DataGridView _gridPanelVisibility = new DataGridView();
        /// <summary>
        /// Stays null when LoadSettings finds no usable PanelVisibility property, and
        /// ApplyToSettingsObject then skips the write-back, so a missing property is never touched.
        /// </summary>
        private BindingList<PanelVisibilityRow>? _panelVisibilityRows;

        // Tooltips
        private readonly DataGridView _gridTooltips = new DataGridView();
        /// <summary>
        /// Null unless a TooltipMessage dictionary was loaded; the same null check in
        /// ApplyToSettingsObject guards its write-back.
        /// </summary>
        private BindingList<TooltipRow>? _tooltipRows;

        private readonly Button _btnApply = new Button();
        private readonly Button _btnOk = new Button();
        private readonly Button _btnCancel = new Button();

        private readonly Label _lblInfo = new Label();

        /// <summary>
        /// Throws ArgumentNullException for a null settings object. InitializeUi must run before
        /// LoadSettings, because loading looks tab pages up by Name and assigns DataSource to grids
        /// whose columns must already exist.
        /// </summary>
        public ApplicationPropertiesForm(object settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));

            Text = "Application properties";
            StartPosition = FormStartPosition.CenterParent;
            Width = 980;
            Height = 720;
            MinimizeBox = false;
            MaximizeBox = true;

            InitializeUi();
            LoadSettings();
        }

        private void InitializeUi()
        {
            _tabs.Dock = DockStyle.Fill;

            // Tab: General
            var tabGeneral = new TabPage("General") { Name = "tabGeneral" };
            _pg.Dock = DockStyle.Fill;
            // The PropertyGrid edits the settings object directly, so changes on the General tab
            // take effect immediately, not only on Apply.
            _pg.SelectedObject = _settings;
            tabGeneral.Controls.Add(_pg);

            _lblInfo.Dock = DockStyle.Bottom;
            _lblInfo.AutoSize = false;
            _lblInfo.Height = 34;
            _lblInfo.TextAlign = ContentAlignment.MiddleLeft;
            _lblInfo.ForeColor = SystemColors.GrayText;
            _lblInfo.Text = "Tip: Use Apply to save without closing.";
            tabGeneral.Controls.Add(_lblInfo);

            _tabs.TabPages.Add(tabGeneral);

            // Tab: Panels
            var tabPanels = new TabPage("Panels") { Name = "tabPanels" };
            _gridPanelVisibility.Dock = DockStyle.Fill;
            // The page Name "tabPanels" is the key LoadSettings passes to the TabPages indexer;
            // renaming one without the other makes that lookup return null.
            ConfigureDataGrid_Panels(_gridPanelVisibility);
            tabPanels.Controls.Add(_gridPanelVisibility);
            _tabs.TabPages.Add(tabPanels);

            // Tab: Tooltips
            var tabTooltips = new TabPage("Tooltips") { Name = "tabTooltips" };
            _gridTooltips.Dock = DockStyle.Fill;
            // As with the panels page, the Name "tabTooltips" must match the indexer key used in
            // LoadSettings.
            ConfigureDataGrid_Tooltips(_gridTooltips);
            tabTooltips.Controls.Add(_gridTooltips);
            _tabs.TabPages.Add(tabTooltips);

            // Bottom panel with buttons
            var bottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 52,
                Padding = new Padding(10)
            };

            _btnApply.Text = "Apply";
            _btnApply.Width = 110;
            _btnApply.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnApply.Click += OnApplyClicked;

            _btnOk.Text = "OK";
            _btnOk.Width = 110;
            _btnOk.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnOk.Click += OnOkClicked;

            _btnCancel.Text = "Cancel";
            _btnCancel.Width = 110;
            _btnCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnCancel.Click += OnCancelClicked;

            // Docked right and auto-sized, so the three buttons sit against the right edge in the
            // order Apply, OK, Cancel without wrapping.
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true
            };

            buttons.Controls.Add(_btnApply);
            buttons.Controls.Add(_btnOk);
            buttons.Controls.Add(_btnCancel);

            bottom.Controls.Add(buttons);

            // The fill-docked tabs are added before the bottom-docked panel; WinForms docks from
            // the end of the collection, so the button strip claims its 52 pixels first and the
            // tabs fill the rest.
            Controls.Add(_tabs);
            Controls.Add(bottom);
        }

        // ----------------------------
        // DataGrid setup (UI only)
        // ----------------------------

        private static void ConfigureDataGrid_Panels(DataGridView g)
        {
            // The add-row placeholder and row deletion let users create and remove entries. With
            // AutoGenerateColumns off, only the two declared columns appear, bound through
            // DataPropertyName to the row class properties.
            g.AllowUserToAddRows = true;
            g.AllowUserToDeleteRows = true;
            g.AutoGenerateColumns = false;
            g.RowHeadersVisible = false;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.MultiSelect = false;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

            var colKey = new DataGridViewTextBoxColumn
            {
                DataPropertyName = nameof(PanelVisibilityRow.Key),
                HeaderText = "Panel",
                FillWeight = 65f
            };

            // A checkbox column bound to the bool Value, so each row edits one panel's visibility
            // flag.
            var colVisible = new DataGridViewCheckBoxColumn
            {
                DataPropertyName = nameof(PanelVisibilityRow.Value),
                HeaderText = "Visible",
                FillWeight = 35f
            };

            g.Columns.Add(colKey);
            g.Columns.Add(colVisible);
        }

        private static void ConfigureDataGrid_Tooltips(DataGridView g)
        {
            g.AllowUserToAddRows = true;
            g.AllowUserToDeleteRows = true;
            g.AutoGenerateColumns = false;
            g.RowHeadersVisible = false;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.MultiSelect = false;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

            var colKey = new DataGridViewTextBoxColumn
            {
                DataPropertyName = nameof(TooltipRow.Key),
                HeaderText = "Key",
                FillWeight = 30f
            };

            // Wrapping here, together with AutoSizeRowsMode AllCells below, lets rows grow taller
            // for long messages instead of clipping them.
            var colMsg = new DataGridViewTextBoxColumn
            {
                DataPropertyName = nameof(TooltipRow.Value),
                HeaderText = "Message (RTF or text)",
                FillWeight = 70f,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    WrapMode = DataGridViewTriState.True
                }
            };

            g.Columns.Add(colKey);
            g.Columns.Add(colMsg);

            g.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        }

        // ----------------------------
        // Load settings into UI
        // ----------------------------

        private void LoadSettings()
        {
            // Panels tab: PanelVisibility if present, else mark the tab as not available
            if (TryGetDictionaryProperty(_settings, "PanelVisibility", out Dictionary<string, bool> panels))
            {
                // Rows are sorted case-insensitively by key, so keys "b", "A", "c" display as A,
                // b, c. The BindingList holds copies, and edits reach the settings object only
                // through ApplyToSettingsObject.
                _panelVisibilityRows = new BindingList<PanelVisibilityRow>(
                    panels.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase)
                          .Select(k => new PanelVisibilityRow { Key = k.Key, Value = k.Value })
                          .ToList());

                _gridPanelVisibility.DataSource = _panelVisibilityRows;
                _tabs.TabPages["tabPanels"]!.Enabled = true;
            }
            else
            {
                // When the property is absent, null or not a dictionary, the tab is only
                // relabelled and its row list stays null.
                _tabs.TabPages["tabPanels"]!.Enabled = true;
                _tabs.TabPages["tabPanels"]!.Text = "Panels (not available)";
            }

            // Tooltips tab: TooltipMessage if present, else mark the tab as not available
            if (TryGetDictionaryProperty(_settings, "TooltipMessage", out Dictionary<string, string> tooltips))
            {
                _tooltipRows = new BindingList<TooltipRow>(
                    tooltips.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase)
                            .Select(k => new TooltipRow { Key = k.Key, Value = k.Value })
                            .ToList());

                _gridTooltips.DataSource = _tooltipRows;
                _tabs.TabPages["tabTooltips"]!.Enabled = true;
            }
            else
            {
                _tabs.TabPages["tabTooltips"]!.Enabled = true;
                _tabs.TabPages["tabTooltips"]!.Text = "Tooltips (not available)";
            }
        }

        // ----------------------------
        // Apply UI -> settings object
        // ----------------------------

        private bool ApplyToSettingsObject()
        {
            // Any exception from the reflection setters is shown and turned into false, so both
            // button handlers stop before persisting or closing.
            try
            {
                // Panels
                if (_panelVisibilityRows != null)
                    TrySetDictionaryProperty(_settings, "PanelVisibility", _panelVisibilityRows);

                // Tooltips
                if (_tooltipRows != null)
                    TrySetDictionaryProperty(_settings, "TooltipMessage", _tooltipRows);

                // Refreshes the General tab so it reflects any dictionary property just replaced
                // through reflection.
                _pg.Refresh();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Apply failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        // ----------------------------
        // Persist via AppSettingsStore.Save or reflection fallback
        // ----------------------------

        private void PersistToDisk()
        {
            try
            {
                // The direct path for the known settings type saves with the PersistOnly option
                // and skips the reflection search.
                if (_settings is AppSettings s)
                {
                    AppSettingsStore.Save(s, AppSettingsSaveOptions.PersistOnly);
                    return;
                }

                // Otherwise: try assembly type AppSettingsStore.
                var storeType = AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(a =>
                    {
                        // GetTypes can throw for assemblies whose types fail to load; such an
                        // assembly counts as having no types. The first type named
                        // AppSettingsStore, in any namespace of any loaded assembly, is used.
                        try { return a.GetTypes(); } catch { return Array.Empty<Type>(); }
                    })
                    .FirstOrDefault(t => t.Name == "AppSettingsStore");

                // Picks the first public static Save taking at least one parameter; GetMethods
                // gives no fixed order, so which overload matches first is not guaranteed.
                var saveMethod = storeType?
                    .GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(m => m.Name == "Save" && m.GetParameters().Length >= 1);

                // With no store type or no matching Save, the method returns silently and shows no
                // message.
                if (saveMethod == null)
                    return;

                // Invoke: AppSettingsStore.Save(obj) or AppSettingsStore.Save(obj, options)
                var ps = saveMethod.GetParameters();
                // A one-parameter Save receives only the settings object; any other overload gets
                // exactly two arguments, and a count or type mismatch makes Invoke throw into the
                // catch below.
                object[] args = ps.Length == 1
                    ? new object[] { _settings }
                    : new object[] { _settings, AppSettingsSaveOptions.PersistOnly };

                saveMethod.Invoke(null, args);
            }
            catch (Exception ex)
            {
                // A save failure is only a warning, so OK still closes afterwards while the
                // in-memory settings keep the applied values.
                MessageBox.Show(this, ex.Message, "Save settings failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ----------------------------
        // Buttons
        // ----------------------------

        private void OnApplyClicked(object? sender, EventArgs e)
        {
            // Apply writes back and persists but leaves the dialog open for further edits.
            if (!ApplyToSettingsObject())
                return;

            PersistToDisk();
            MessageBox.Show(this, "Settings saved.", "CalteMex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void OnOkClicked(object? sender, EventArgs e)
        {
            // OK follows the same write-back and persist steps as Apply, then closes with an OK
            // result; a failed write-back keeps the dialog open.
            if (!ApplyToSettingsObject())
                return;

            PersistToDisk();
            DialogResult = DialogResult.OK;
            Close();
        }

        private void OnCancelClicked(object? sender, EventArgs e)
        {
            // Cancel skips the write-back of both grids.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        // ----------------------------
        // Reflection helpers
        // ----------------------------

        private static bool TryGetDictionaryProperty(object obj, string propName, out Dictionary<string, bool> dict)
        {
            // The out value is assigned up front, so every false return still hands back an empty
            // case-insensitive dictionary.
            dict = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            var pi = obj.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.Instance);
            if (pi == null)
                return false;

            var val = pi.GetValue(obj);
            if (val == null)
                return false;

            // Prefer generic dictionary
            if (val is Dictionary<string, bool> d)
            {
                // The copy switches to a case-insensitive comparer; a source holding both "Main"
                // and "main" makes this constructor throw ArgumentException for the duplicate key.
                dict = new Dictionary<string, bool>(d, StringComparer.OrdinalIgnoreCase);
                return true;
            }

            // Otherwise IDictionary
            if (val is IDictionary id)
            {
                // Other dictionaries, including generic ones with different value types, are read
                // entry by entry. Keys go through ToString, blank keys are skipped, and a later
                // key differing only in case overwrites an earlier one.
                foreach (DictionaryEntry de in id)
                {
                    var k = de.Key?.ToString();
                    if (string.IsNullOrWhiteSpace(k)) continue;

                    bool v;
                    // Bool values pass through. Anything else is parsed from its text, so "True"
                    // becomes true, while "yes" or null become false because TryParse yields false
                    // on failure.
                    if (de.Value is bool vb) v = vb;
                    else bool.TryParse(de.Value?.ToString(), out v);

                    dict[k!] = v;
                }
                return true;
            }

            // Reached only when the value is not a dictionary of any kind.
            return false;
        }

        private static bool TryGetDictionaryProperty(object obj, string propName, out Dictionary<string, string> dict)
        {
            dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var pi = obj.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.Instance);
            if (pi == null)
                return false;

            var val = pi.GetValue(obj);
            if (val == null)
                return false;

            if (val is Dictionary<string, string> d)
            {
                dict = new Dictionary<string, string>(d, StringComparer.OrdinalIgnoreCase);
                return true;
            }

            if (val is IDictionary id)
            {
                foreach (DictionaryEntry de in id)
                {
                    var k = de.Key?.ToString();
                    if (string.IsNullOrWhiteSpace(k)) continue;
                    // Values are converted by ToString, and null values become empty strings.
                    dict[k!] = de.Value?.ToString() ?? "";
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Rebuilds a dictionary from the grid rows and writes it back to the named property. It
        /// returns false when the property is missing or can be neither replaced nor refilled.
        /// </summary>
        private static bool TrySetDictionaryProperty(object obj, string propName, IEnumerable<PanelVisibilityRow> rows)
        {
            var pi = obj.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.Instance);
            if (pi == null)
                return false;

            var dict = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rows)
            {
                if (string.IsNullOrWhiteSpace(r.Key)) continue;
                // Keys are trimmed, and the last row wins among case-insensitive duplicates while
                // the first spelling is kept: rows " Main " true then "main" false yield {"Main":
                // false}.
                dict[r.Key.Trim()] = r.Value;
            }

            // Prefer Dictionary<string,bool>
            if (pi.PropertyType == typeof(Dictionary<string, bool>))
            {
                // An exact type match replaces the property with the new dictionary; a property
                // without a setter makes SetValue throw, which ApplyToSettingsObject reports.
                pi.SetValue(obj, dict);
                return true;
            }

            // Fallback: if property is IDictionary and already instantiated, try mutate
            var existing = pi.GetValue(obj) as IDictionary;
            // Otherwise an existing dictionary instance is cleared and refilled in place, so its
            // own comparer and value type rules apply to the new entries.
            if (existing != null)
            {
                existing.Clear();
                foreach (var kv in dict)
                    existing[kv.Key] = kv.Value;
                return true;
            }

            return false;
        }

        private static bool TrySetDictionaryProperty(object obj, string propName, IEnumerable<TooltipRow> rows)
        {
            var pi = obj.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.Instance);
            if (pi == null)
                return false;

            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rows)
            {
                if (string.IsNullOrWhiteSpace(r.Key)) continue;
                // Null messages are stored as empty strings, and keys are trimmed and deduplicated
                // as in the bool overload.
                dict[r.Key.Trim()] = r.Value ?? "";
            }

            if (pi.PropertyType == typeof(Dictionary<string, string>))
            {
                pi.SetValue(obj, dict);
                return true;
            }

            // Same in-place fallback as the bool overload when the property type is not exactly
            // Dictionary<string, string>.
            var existing = pi.GetValue(obj) as IDictionary;
            if (existing != null)
            {
                existing.Clear();
                foreach (var kv in dict)
                    existing[kv.Key] = kv.Value;
                return true;
            }

            return false;
        }

        // ----------------------------
        // Row models
        // ----------------------------

        private sealed class PanelVisibilityRow
        {
            /// <summary>
            /// Defaults to empty, so a row just added from the grid placeholder has a non-null key
            /// and is skipped at write-back until a key is entered.
            /// </summary>
            public string Key { get; set; } = "";
            public bool Value { get; set; }
        }

        /// <summary>
        /// Grid row for one tooltip entry; both members default to empty strings for the same
        /// reason as PanelVisibilityRow.
        /// </summary>
        private sealed class TooltipRow
        {
            public string Key { get; set; } = "";
            public string Value { get; set; } = "";
        }
    }
}
