/*
 * Builds an options dialog over any settings object. At construction it reads named public
 * properties and two dictionary properties by reflection and turns each one it finds into an item.
 * Each item holds its own copy of the value, and items are grouped into named categories. The tree
 * picks a category, the list picks an item, and one shared editor control per value kind shows
 * that item's copy. Apply and OK write the open editor back into its item, copy every item into
 * the settings object, and then call a static save method found by reflection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace CalteMex.UI
{
    /// <summary>
    /// Exam-style options dialog (left category tree, right item list + value editor, buttons at the bottom).
    /// </summary>
    public sealed class OptionsExamForm : Form
    {
        /// <summary>
        /// Changed only when Apply or OK commits the items. Until then, edits live only in the item
        /// copies.
        /// </summary>
        private readonly object _settings;

        private enum ValueKind { Bool, Int, String }

        /// <summary>
        /// Holds one editable value together with where it goes back. The target is either a direct
        /// property (_propName) or a dictionary property plus a key (_dictPropName and _dictKey),
        /// and the factory methods set exactly one of the two.
        /// </summary>
        private sealed class OptionItem
        {
            public string DisplayName { get; }
            public string Description { get; }

            public ValueKind Kind { get; }
            public int Min { get; }
            public int Max { get; }

            private readonly string _propName;
            private readonly string _dictPropName;
            private readonly string _dictKey;

            /// <summary>
            /// Buffered value. Only the field that matches Kind is read by the editor and by
            /// ApplyTo.
            /// </summary>
            private bool _b;
            private int _i;
            private string _s;

            private OptionItem(
                string displayName,
                string description,
                ValueKind kind,
                string propName,
                string dictPropName,
                string dictKey,
                int min,
                int max)
            {
                DisplayName = displayName;
                Description = description;
                Kind = kind;

                _propName = propName;
                _dictPropName = dictPropName;
                _dictKey = dictKey;

                Min = min;
                Max = max;
            }

            public bool ReadBool() => _b;
            public int ReadInt() => _i;
            public string ReadString() => _s;

            public void WriteBool(bool v) => _b = v;
            public void WriteInt(int v) => _i = v;
            /// <summary>
            /// Null becomes an empty string, so string items never hold null.
            /// </summary>
            public void WriteString(string v) => _s = v ?? "";

            /// <summary>
            /// The factories set the buffered value through an object initializer after the private
            /// constructor runs. Non-integer items get a range of 0 to 0, which is never used.
            /// </summary>
            public static OptionItem CreateBoolItem(string displayName, string description, string propName, bool value)
                => new OptionItem(displayName, description, ValueKind.Bool, propName, null, null, 0, 0) { _b = value };

            public static OptionItem CreateIntItem(string displayName, string description, string propName, int value, int min, int max)
                => new OptionItem(displayName, description, ValueKind.Int, propName, null, null, min, max) { _i = value };

            public static OptionItem CreateBoolDictItem(string displayName, string description, string dictPropName, string dictKey, bool value)
                => new OptionItem(displayName, description, ValueKind.Bool, null, dictPropName, dictKey, 0, 0) { _b = value };

            public static OptionItem CreateStringDictItem(string displayName, string description, string dictPropName, string dictKey, string value)
                => new OptionItem(displayName, description, ValueKind.String, null, dictPropName, dictKey, 0, 0) { _s = value };

            /// <summary>
            /// Writes the buffered value back. A direct property that is missing or read-only is
            /// skipped without error. For a dictionary target, the live dictionary returned by the
            /// property getter is changed in place. A value that the dictionary's type rejects
            /// throws, and CommitCurrentEditorToItem reports that throw.
            /// </summary>
            public void ApplyTo(object settings)
            {
                if (_propName != null)
                {
                    PropertyInfo p = settings.GetType().GetProperty(_propName, BindingFlags.Public | BindingFlags.Instance);
                    if (p == null || p.CanWrite == false)
                        return;

                    if (Kind == ValueKind.Bool) p.SetValue(settings, _b);
                    else if (Kind == ValueKind.Int) p.SetValue(settings, _i);
                    else p.SetValue(settings, _s ?? "");
                }
                else if (_dictPropName != null && _dictKey != null)
                {
                    PropertyInfo dp = settings.GetType().GetProperty(_dictPropName, BindingFlags.Public | BindingFlags.Instance);
                    if (dp == null)
                        return;

                    object dObj = dp.GetValue(settings);
                    if (dObj is System.Collections.IDictionary d)
                        d[_dictKey] = (Kind == ValueKind.Bool) ? (object)_b : (_s ?? "");
                }
            }
        }

        private sealed class OptionCategory
        {
            public string Name { get; }
            public List<OptionItem> Items { get; } = new List<OptionItem>();

            public OptionCategory(string name)
            {
                Name = name;
            }
        }

        private readonly SplitContainer _split = new SplitContainer();
        private readonly TreeView _tree = new TreeView();
        private readonly SplitContainer _rightSplit = new SplitContainer();
        private readonly ListBox _list = new ListBox();
        private readonly Label _lblTitle = new Label();
        private readonly Label _lblDesc = new Label();
        private readonly Panel _valueHost = new Panel();

        private readonly CheckBox _chk = new CheckBox();
        private readonly NumericUpDown _num = new NumericUpDown();
        private readonly TextBox _txt = new TextBox();
        private readonly ComboBox _cbo = new ComboBox();

        private readonly Button _btnApply = new Button();
        private readonly Button _btnOk = new Button();
        private readonly Button _btnCancel = new Button();

        /// <summary>
        /// Category names are matched case-insensitively, so "UI" and "ui" would share one
        /// category.
        /// </summary>
        private readonly Dictionary<string, OptionCategory> _categories = new Dictionary<string, OptionCategory>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The item whose value the shared editor is showing now. The editor's content is written
        /// back into it before any switch or commit.
        /// </summary>
        private OptionItem _currentItem = null;
        /// <summary>
        /// Kept in step with the Apply button's Enabled state by MarkDirty and ClearDirty.
        /// </summary>
        private bool _dirty = false;

        public OptionsExamForm(object settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));

            Text = "Options";
            StartPosition = FormStartPosition.CenterParent;
            Width = 980;
            Height = 720;
            MinimizeBox = false;
            MaximizeBox = true;

            // The order matters. The controls must exist before the tree is filled, the categories
            // must exist before BindTree lists them, and SelectFirstPage raises AfterSelect, which
            // fills the list.
            InitLayout();
            BuildCategories();
            BindTree();
            SelectFirstPage();
        }

        #region Layout

        private void InitLayout()
        {
            _split.Dock = DockStyle.Fill;
            _split.FixedPanel = FixedPanel.Panel1;
            // The splitter position is deferred until Load, once the form has its final size.
            Load += (_, __) => _split.SplitterDistance = 280;
            _split.SplitterWidth = 6;

            Panel treePanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };

            _tree.Dock = DockStyle.Fill;
            _tree.HideSelection = false;
            _tree.FullRowSelect = true;
            _tree.AfterSelect += OnTreeAfterSelect;

            treePanel.Controls.Add(_tree);
            _split.Panel1.Controls.Add(treePanel);

            _rightSplit.Dock = DockStyle.Fill;
            // Horizontal orientation stacks the panels: the item list on top, the details below.
            _rightSplit.Orientation = Orientation.Horizontal;
            _rightSplit.SplitterDistance = 320;
            _rightSplit.SplitterWidth = 6;

            Panel listPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
            _list.Dock = DockStyle.Fill;
            // The list shows each item's DisplayName.
            _list.DisplayMember = nameof(OptionItem.DisplayName);
            _list.SelectedIndexChanged += OnListSelectedIndexChanged;
            listPanel.Controls.Add(_list);
            _rightSplit.Panel1.Controls.Add(listPanel);

            Panel detailsPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };

            _lblTitle.Dock = DockStyle.Top;
            _lblTitle.Font = new Font(Font.FontFamily, 12, FontStyle.Bold);
            _lblTitle.Height = 28;

            _lblDesc.Dock = DockStyle.Top;
            _lblDesc.ForeColor = SystemColors.GrayText;
            _lblDesc.Height = 52;

            _valueHost.Dock = DockStyle.Top;
            _valueHost.Height = 42;

            InitEditors();

            // Top-docked controls dock in reverse order of adding. Adding them in this order puts
            // the title at the top, then the description, then the editor.
            detailsPanel.Controls.Add(_valueHost);
            detailsPanel.Controls.Add(_lblDesc);
            detailsPanel.Controls.Add(_lblTitle);

            _rightSplit.Panel2.Controls.Add(detailsPanel);
            _split.Panel2.Controls.Add(_rightSplit);

            Panel buttonsPanel = new Panel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(10) };

            FlowLayoutPanel flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true
            };

            _btnApply.Text = "Apply";
            _btnApply.Width = 110;
            _btnApply.Enabled = false;
            _btnApply.Click += OnApplyClick;

            _btnOk.Text = "OK";
            _btnOk.Width = 110;
            _btnOk.Click += OnOkClick;

            _btnCancel.Text = "Cancel";
            _btnCancel.Width = 110;
            _btnCancel.Click += OnCancelClick;

            flow.Controls.Add(_btnApply);
            flow.Controls.Add(_btnOk);
            flow.Controls.Add(_btnCancel);

            buttonsPanel.Controls.Add(flow);

            // The bottom button panel is added last, so it docks first and the fill-docked split
            // takes the remaining space.
            Controls.Add(_split);
            Controls.Add(buttonsPanel);
        }

        /// <summary>
        /// The handlers are attached once because the same editor controls are reused for every
        /// item. Values that ShowEditorFor assigns also raise these events, so merely showing an
        /// item can enable Apply.
        /// </summary>
        private void InitEditors()
        {
            _valueHost.Controls.Clear();

            _chk.Dock = DockStyle.Fill;
            _chk.CheckedChanged += (_, __) => MarkDirty();

            _num.Dock = DockStyle.Fill;
            // This is only a starting range; ShowEditorFor replaces it for each integer item.
            _num.Minimum = 0;
            _num.Maximum = 10000;
            _num.ValueChanged += (_, __) => MarkDirty();

            _txt.Dock = DockStyle.Fill;
            _txt.TextChanged += (_, __) => MarkDirty();

            _cbo.Dock = DockStyle.Fill;
            _cbo.DropDownStyle = ComboBoxStyle.DropDownList;
            _cbo.SelectedIndexChanged += (_, __) => MarkDirty();
        }

        #endregion

        #region Categories

        /// <summary>
        /// All four categories are created up front, so each one appears in the tree even if it
        /// gets no items. A property becomes an item only if it exists on the settings object as a
        /// public, readable and writable property of exactly the expected type. Dictionary entries
        /// are added in case-insensitive key order.
        /// </summary>
        private void BuildCategories()
        {
            OptionCategory recordCat = GetOrCreateCategory("Fossil record");
            OptionCategory uiCat = GetOrCreateCategory("UI");
            OptionCategory tooltipsCat = GetOrCreateCategory("Tooltips");
            OptionCategory screenSaverCat = GetOrCreateCategory("Screen saver");

            // Record: panel visibility (Dictionary<string,bool>)
            if (TryGetDictionaryBool(_settings, "PanelVisibility", out Dictionary<string, bool> panels))
            {
                foreach (KeyValuePair<string, bool> kv in panels.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                    recordCat.Items.Add(OptionItem.CreateBoolDictItem(kv.Key, "Show/hide panel: " + kv.Key, "PanelVisibility", kv.Key, kv.Value));
            }

            // Tooltips (Dictionary<string,string>)
            if (TryGetDictionaryString(_settings, "TooltipMessage", out Dictionary<string, string> tips))
            {
                foreach (KeyValuePair<string, string> kv in tips.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                    tooltipsCat.Items.Add(OptionItem.CreateStringDictItem(kv.Key, "Tooltip message for: " + kv.Key, "TooltipMessage", kv.Key, kv.Value));
            }

            // UI (common flags)
            AddInt(uiCat, "SplitterLastPosition", "Last splitter position (px)", 0, 4000);
            AddInt(uiCat, "IndexColInventoryWidth", "Index column: Inventory width (px)", 50, 2000);
            AddInt(uiCat, "IndexColTaxonWidth", "Index column: Taxon width (px)", 50, 2000);
            AddInt(uiCat, "IndexColFileWidth", "Index column: File width (px)", 50, 2000);

            AddBool(uiCat, "AskBeforeApplyingSearchResults", "Ask before applying search results");
            AddInt(uiCat, "tooltip_auto_pop_delay_ms", "Tooltip auto-pop delay (ms)", 0, 60000);
            AddInt(uiCat, "tooltip_initial_delay_ms", "Tooltip initial delay (ms)", 0, 60000);
            AddInt(uiCat, "tooltip_reshow_delay_ms", "Tooltip reshow delay (ms)", 0, 60000);
            AddBool(uiCat, "tooltip_show_always", "Tooltip show always");

            AddInt(uiCat, "section_save_timer_interval_ms", "Section auto-save interval (ms)", 50, 60000);
            AddBool(uiCat, "section_active_border", "Section: active border highlight");
            AddInt(uiCat, "section_x_label_position", "Section: label X position", 0, 1000);
            AddBool(uiCat, "section_fix_height", "Section: fixed height");
            AddInt(uiCat, "section_height", "Section height (px)", 50, 2000);
            AddInt(uiCat, "section_collapsed_height", "Section collapsed height (px)", 10, 500);
            AddInt(uiCat, "section_expanded_height_fallback", "Section expanded height fallback (px)", 50, 2000);

            // Screen saver
            AddInt(screenSaverCat, "ScreenSaverDimensionWidth", "Grid width (columns)", 1, 20);
            AddInt(screenSaverCat, "ScreenSaverDimensionHeight", "Grid height (rows)", 1, 20);
            AddBool(screenSaverCat, "ScreenSaverDiscoverName", "Discover name automatically");
            AddBool(screenSaverCat, "ScreenSaverTaxon", "Show taxon");
            AddInt(screenSaverCat, "ScreenSaverSpeed", "Speed", 1, 10);
            AddInt(screenSaverCat, "ScreenSaverSleepAfter", "Sleep after (minutes)", 0, 120);
        }

        /// <summary>
        /// Look up the category or insert it, so repeated names return the same instance.
        /// </summary>
        private OptionCategory GetOrCreateCategory(string name)
        {
            if (_categories.TryGetValue(name, out OptionCategory c))
                return c;

            c = new OptionCategory(name);
            _categories[name] = c;
            return c;
        }

        /// <summary>
        /// The description defaults to the display name. The cast is safe because the type check
        /// has just passed.
        /// </summary>
        private void AddBool(OptionCategory cat, string propName, string displayName, string desc = null)
        {
            if (PropertyExistsAndType(_settings, propName, typeof(bool)) == false)
                return;

            object val = GetPropValue(_settings, propName);
            cat.Items.Add(OptionItem.CreateBoolItem(displayName, desc ?? displayName, propName, (bool)val));
        }

        /// <summary>
        /// Min and Max limit only the editor. The value read here is stored unchanged, even if it
        /// lies outside the range.
        /// </summary>
        private void AddInt(OptionCategory cat, string propName, string displayName, int min, int max, string desc = null)
        {
            if (PropertyExistsAndType(_settings, propName, typeof(int)) == false)
                return;

            object val = GetPropValue(_settings, propName);
            cat.Items.Add(OptionItem.CreateIntItem(displayName, desc ?? displayName, propName, (int)val, min, max));
        }

        #endregion

        #region Tree

        /// <summary>
        /// The tree is sorted by name: "Fossil record", "Screen saver", "Tooltips", "UI". Each
        /// node's Tag holds the category name that SelectCategory looks up.
        /// </summary>
        private void BindTree()
        {
            _tree.BeginUpdate();
            _tree.Nodes.Clear();

            foreach (OptionCategory cat in _categories.Values.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                TreeNode n = new TreeNode(cat.Name) { Tag = cat.Name };
                _tree.Nodes.Add(n);
            }

            _tree.EndUpdate();
        }

        /// <summary>
        /// Setting SelectedNode raises AfterSelect, which fills the item list for that category.
        /// </summary>
        private void SelectFirstPage()
        {
            if (_tree.Nodes.Count > 0)
                _tree.SelectedNode = _tree.Nodes[0];
        }

        /// <summary>
        /// A null name or an unknown name leaves the list and the details unchanged.
        /// </summary>
        private void SelectCategory(string name)
        {
            if (name == null)
                return;

            if (_categories.TryGetValue(name, out OptionCategory cat) == false)
                return;

            // The list is unbound first and then rebound to the category's list. Any
            // SelectedIndexChanged raised here goes through the handler, which saves the editor
            // into the current item before the details change.
            _list.DataSource = null;
            _list.DataSource = cat.Items;

            // Selecting index 0 shows the first item. An empty category clears the details
            // instead, so no stale editor stays on screen.
            if (_list.Items.Count > 0)
                _list.SelectedIndex = 0;
            else
                ClearDetails();
        }

        #endregion

        #region Details

        /// <summary>
        /// The editor is stored first because it is about to be reloaded with the new item's value.
        /// Without this, edits to the previous item would be lost.
        /// </summary>
        private void OnListSelectedIndexChanged(object sender, EventArgs e)
        {
            StoreEditorValue();

            OptionItem item = _list.SelectedItem as OptionItem;
            if (item == null)
            {
                ClearDetails();
                return;
            }

            _currentItem = item;

            _lblTitle.Text = item.DisplayName;
            _lblDesc.Text = item.Description ?? "";

            ShowEditorFor(item);
        }

        /// <summary>
        /// Does nothing when no item is shown, for example after ClearDetails.
        /// </summary>
        private void StoreEditorValue()
        {
            if (_currentItem == null)
                return;

            if (_currentItem.Kind == ValueKind.Bool)
                _currentItem.WriteBool(_chk.Checked);
            else if (_currentItem.Kind == ValueKind.Int)
                _currentItem.WriteInt((int)_num.Value);
            else
                _currentItem.WriteString(_txt.Text);
        }

        /// <summary>
        /// Clearing _currentItem makes later store and commit steps skip the editor, whose controls
        /// are also removed from view.
        /// </summary>
        private void ClearDetails()
        {
            _currentItem = null;
            _lblTitle.Text = "";
            _lblDesc.Text = "";
            _valueHost.Controls.Clear();
        }

        /// <summary>
        /// Only one editor at a time sits in the host. The same control instance moves between
        /// items.
        /// </summary>
        private void ShowEditorFor(OptionItem item)
        {
            _valueHost.Controls.Clear();

            if (item.Kind == ValueKind.Bool)
            {
                _chk.Text = "Enabled / Visible";
                _chk.Checked = item.ReadBool();
                _valueHost.Controls.Add(_chk);
            }
            else if (item.Kind == ValueKind.Int)
            {
                // NumericUpDown rejects a Value outside its range, so the stored value is clamped.
                // For example, a stored SplitterLastPosition of 5000 with range 0 to 4000 shows
                // 4000, and 4000 is what gets stored back.
                _num.Minimum = item.Min;
                _num.Maximum = item.Max;
                _num.Value = Math.Max(item.Min, Math.Min(item.Max, item.ReadInt()));
                _valueHost.Controls.Add(_num);
            }
            else
            {
                // String items use a single-line box.
                _txt.Multiline = false;
                _txt.ScrollBars = ScrollBars.None;
                _txt.Text = item.ReadString() ?? "";
                _valueHost.Controls.Add(_txt);
            }
        }

        #endregion

        #region Apply / Save

        /// <summary>
        /// Copies every item of every category into the settings object, including items the user
        /// never opened. Any exception shows a message and returns false. Items applied before the
        /// failure stay applied.
        /// </summary>
        private bool CommitCurrentEditorToItem()
        {
            try
            {
                if (_currentItem != null)
                {
                    if (_currentItem.Kind == ValueKind.Bool)
                        _currentItem.WriteBool(_chk.Checked);
                    else if (_currentItem.Kind == ValueKind.Int)
                        _currentItem.WriteInt((int)_num.Value);
                    else
                        _currentItem.WriteString(_txt.Text);
                }

                // Apply all items to the settings object
                foreach (OptionCategory cat in _categories.Values)
                {
                    foreach (OptionItem it in cat.Items)
                        it.ApplyTo(_settings);
                }

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Apply failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private void MarkDirty()
        {
            _dirty = true;
            _btnApply.Enabled = true;
        }

        private void ClearDirty()
        {
            _dirty = false;
            _btnApply.Enabled = false;
        }

        /// <summary>
        /// Searches all loaded assemblies for the first type named exactly AppSettingsStore, in any
        /// namespace, and ignores assemblies whose types cannot be listed. Its public static Save
        /// method then receives the settings. If no such type or method exists, nothing is saved,
        /// and the caller still treats the call as a success.
        /// </summary>
        private void SaveSettings()
        {
            // Looks up the static AppSettingsStore.Save(settings) by reflection.
            Type t = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch { return Array.Empty<Type>(); } })
                .FirstOrDefault(x => string.Equals(x.Name, "AppSettingsStore", StringComparison.Ordinal));

            MethodInfo save = t?.GetMethod("Save", BindingFlags.Public | BindingFlags.Static);
            if (save == null)
                return;

            save.Invoke(null, new object[] { _settings });
        }

        private bool TrySaveSettings()
        {
            try
            {
                SaveSettings();
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside Save arrive wrapped in TargetInvocationException, so
                // the inner message is shown when there is one.
                string message = (ex as TargetInvocationException)?.InnerException?.Message ?? ex.Message;
                MessageBox.Show(this, message, "Save failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        #endregion

        #region Reflection helpers

        /// <summary>
        /// The type must match exactly, so a property of type int? or long does not count as int.
        /// </summary>
        private bool PropertyExistsAndType(object o, string prop, Type t)
        {
            PropertyInfo p = o.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance);
            return p != null && p.CanRead && p.CanWrite && p.PropertyType == t;
        }

        /// <summary>
        /// Returns null when the property does not exist.
        /// </summary>
        private object GetPropValue(object o, string prop)
        {
            PropertyInfo p = o.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance);
            return p?.GetValue(o);
        }

        /// <summary>
        /// dict is always a fresh case-insensitive dictionary, and it is empty when the method
        /// returns false. When a typed dictionary is copied, keys that differ only in case make the
        /// copy constructor throw.
        /// </summary>
        private static bool TryGetDictionaryBool(object o, string prop, out Dictionary<string, bool> dict)
        {
            dict = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            PropertyInfo p = o.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance);
            if (p == null)
                return false;

            object val = p.GetValue(o);

            if (val is Dictionary<string, bool> d1)
            {
                dict = new Dictionary<string, bool>(d1, StringComparer.OrdinalIgnoreCase);
                return true;
            }

            // For any other dictionary, keys are turned into text and blank keys are skipped. A
            // later key that differs only in case overwrites an earlier one.
            if (val is System.Collections.IDictionary d2)
            {
                foreach (System.Collections.DictionaryEntry kv in d2)
                {
                    string k = kv.Key?.ToString();
                    if (string.IsNullOrWhiteSpace(k))
                        continue;
                    // A boxed bool is kept as it is. Text is parsed, so "True" gives true, while
                    // "yes", null or a number give false.
                    bool v = (kv.Value is bool) ? (bool)kv.Value : (bool.TryParse(kv.Value?.ToString(), out bool b) && b);
                    dict[k] = v;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Works the same way as TryGetDictionaryBool, but keeps values as text.
        /// </summary>
        private static bool TryGetDictionaryString(object o, string prop, out Dictionary<string, string> dict)
        {
            dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            PropertyInfo p = o.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance);
            if (p == null)
                return false;

            object val = p.GetValue(o);

            if (val is Dictionary<string, string> d1)
            {
                dict = new Dictionary<string, string>(d1, StringComparer.OrdinalIgnoreCase);
                return true;
            }

            if (val is System.Collections.IDictionary d2)
            {
                foreach (System.Collections.DictionaryEntry kv in d2)
                {
                    string k = kv.Key?.ToString();
                    if (string.IsNullOrWhiteSpace(k))
                        continue;
                    // A null value becomes an empty string.
                    dict[k] = kv.Value?.ToString() ?? "";
                }
                return true;
            }

            return false;
        }

        #endregion

        private void OnTreeAfterSelect(object sender, TreeViewEventArgs e)
        {
            SelectCategory(e.Node?.Tag as string);
        }

        /// <summary>
        /// Each step runs only if the one before it succeeded. On a failure, Apply stays enabled
        /// and no confirmation is shown.
        /// </summary>
        private void OnApplyClick(object sender, EventArgs e)
        {
            if (CommitCurrentEditorToItem() == false)
                return;

            if (!TrySaveSettings())
                return;
            ClearDirty();

            MessageBox.Show(this, "Settings saved.", "CalteMex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The dialog closes only when both the commit and the save succeed. Otherwise it stays
        /// open after the error message.
        /// </summary>
        private void OnOkClick(object sender, EventArgs e)
        {
            if (CommitCurrentEditorToItem() == false)
                return;

            if (!TrySaveSettings())
                return;

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// The item copies are dropped. Values written by an earlier Apply stay on the settings
        /// object.
        /// </summary>
        private void OnCancelClick(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}
