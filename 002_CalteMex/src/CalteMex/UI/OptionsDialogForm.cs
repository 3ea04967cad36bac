/*
 * A modal options window with a navigation tree on the left and the selected page's control on the
 * right; the tree is built from backslash-separated page paths. The constructor lays out the
 * controls, registers the pages, builds the tree from them and selects the first leaf, so
 * registration must come before tree building. Pages report edits through the MarkDirty callback,
 * which enables Apply. OK and Apply call Apply on every page and then save the shared settings
 * object through a reflected static Save method; if either step fails, an error box is shown and
 * the dialog stays open. Typing in the search box rebuilds the tree from the pages that match.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CalteMex;
using CalteMex.GeneralSettings2;

namespace CalteMex.UI
{
    public sealed class OptionsDialogForm : Form
    {
        /// <summary>
        /// Handed to every page and to the reflected Save method.
        /// </summary>
        private readonly object _settings; // your AppSettings instance
        private bool _dirty;

        private readonly SplitContainer _split = new SplitContainer();
        private readonly TreeView _tree = new TreeView();
        private readonly Panel _rightHost = new Panel();
        private readonly Label _title = new Label();
        private readonly Label _desc = new Label();

        private readonly Panel _bottom = new Panel();
        private readonly Button _btnOk = new Button();
        private readonly Button _btnCancel = new Button();
        private readonly Button _btnApply = new Button();

        private readonly TextBox _search = new TextBox();

        /// <summary>
        /// Keyed by page path, ignoring case, so two pages whose paths differ only in case share
        /// one entry and the later registration replaces the earlier.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, IOptionsPage> _pages =
            new(StringComparer.OrdinalIgnoreCase);

        public OptionsDialogForm(object settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));

            Text = "Options";
            StartPosition = FormStartPosition.CenterParent;
            Width = 980;
            Height = 720;
            MinimizeBox = false;
            MaximizeBox = true;

            BuildUi();
            RegisterPages();
            BindNav();
            SelectFirstLeaf();
        }

        private void BuildUi()
        {
            // Split: left nav, right content
            _split.Dock = DockStyle.Fill;
            // Keeps the navigation width fixed when the form is resized; only the content side
            // grows.
            _split.FixedPanel = FixedPanel.Panel1;
            _split.SplitterWidth = 6;
            // Deferred to Load so the 280-pixel distance is applied once the split container has
            // its real size.
            Load += (_, __) => _split.SplitterDistance = 280;

            // Left
            var leftHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };

            _search.Dock = DockStyle.Top;
            _search.PlaceholderText = "Search options";
            _search.Margin = new Padding(0, 0, 0, 8);
            // Every keystroke rebuilds the whole tree.
            _search.TextChanged += (_, __) => ApplySearch(_search.Text);

            _tree.Dock = DockStyle.Fill;
            _tree.HideSelection = false;
            _tree.FullRowSelect = true;
            _tree.AfterSelect += (_, e) => ShowPage(e.Node);

            // The Fill control is added before the Top one so the search box docks first and the
            // tree fills the remaining space; the right side uses the same order.
            leftHost.Controls.Add(_tree);
            leftHost.Controls.Add(_search);
            _split.Panel1.Controls.Add(leftHost);

            // Right
            var rightHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };

            _title.Dock = DockStyle.Top;
            _title.Font = new Font(Font.FontFamily, 12f, FontStyle.Bold);
            _title.Height = 28;

            _desc.Dock = DockStyle.Top;
            _desc.ForeColor = SystemColors.GrayText;
            _desc.Height = 40;

            _rightHost.Dock = DockStyle.Fill;
            _rightHost.Padding = new Padding(0, 10, 0, 0);

            rightHost.Controls.Add(_rightHost);
            rightHost.Controls.Add(_desc);
            rightHost.Controls.Add(_title);

            _split.Panel2.Controls.Add(rightHost);

            // Bottom buttons
            _bottom.Dock = DockStyle.Bottom;
            _bottom.Height = 52;
            _bottom.Padding = new Padding(10);

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true
            };

            _btnApply.Text = "Apply";
            _btnApply.Width = 110;
            // Stays disabled until a page calls MarkDirty.
            _btnApply.Enabled = false;
            _btnApply.Click += (_, __) =>
            {
                // Settings are persisted only if every page applied, and the dialog is marked
                // clean only if persisting succeeded; otherwise Apply stays enabled.
                if (SaveAll())
                {
                    if (!TryPersist()) return;
                    MarkClean();
                }
            };

            _btnOk.Text = "OK";
            _btnOk.Width = 110;
            _btnOk.Click += (_, __) =>
            {
                if (!SaveAll()) return;
                if (!TryPersist()) return;
                DialogResult = DialogResult.OK;
                Close();
            };

            _btnCancel.Text = "Cancel";
            _btnCancel.Width = 110;
            _btnCancel.Click += (_, __) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            buttons.Controls.Add(_btnApply);
            buttons.Controls.Add(_btnOk);
            buttons.Controls.Add(_btnCancel);
            _bottom.Controls.Add(buttons);

            Controls.Add(_split);
            Controls.Add(_bottom);
        }

        private void RegisterPages()
        {
            // Each page gets the same settings object and the MarkDirty callback to report edits.
            Register(new GeneralOptionsPage(_settings, MarkDirty));
            Register(new PanelVisibilityPage(_settings, MarkDirty));
            Register(new TooltipsPage(_settings, MarkDirty));
            Register(new ScreenSaverPage(_settings, MarkDirty));
        }

        private void Register(IOptionsPage page)
        {
            _pages[page.Path] = page;
        }

        private void BindNav()
        {
            _tree.BeginUpdate();
            _tree.Nodes.Clear();

            // Sorting by full path keeps sibling nodes in alphabetical order.
            foreach (var page in _pages.Values.OrderBy(p => p.Path, StringComparer.OrdinalIgnoreCase))
                AddPathToTree(page.Path);

            _tree.ExpandAll();
            _tree.EndUpdate();
        }

        private void AddPathToTree(string path)
        {
            // For example, the path "Display\Tooltips" yields a "Display" node with a "Tooltips"
            // child; a later path sharing the "Display" prefix reuses that node through the
            // case-insensitive text match.
            var parts = path.Split('\\');
            TreeNodeCollection nodes = _tree.Nodes;
            TreeNode cursor = null;

            foreach (var part in parts)
            {
                var existing = nodes.Cast<TreeNode>()
                    .FirstOrDefault(n => n.Text.Equals(part, StringComparison.OrdinalIgnoreCase));

                if (existing == null)
                {
                    existing = new TreeNode(part);
                    nodes.Add(existing);
                }

                cursor = existing;
                nodes = existing.Nodes;
            }

            // The Tag holds the full path, which is the dictionary key ShowPage looks up.
            if (cursor != null)
                cursor.Tag = path; // only leaf nodes represent an actual page
        }

        private void SelectFirstLeaf()
        {
            var first = FindFirstLeaf(_tree.Nodes);
            if (first != null) _tree.SelectedNode = first;
        }

        private static TreeNode FindFirstLeaf(TreeNodeCollection nodes)
        {
            foreach (TreeNode n in nodes)
            {
                // Depth-first, so the first page in tree order wins; a node with a Tag that also
                // has children is skipped here.
                if (n.Nodes.Count == 0 && n.Tag is string) return n;
                var child = FindFirstLeaf(n.Nodes);
                if (child != null) return child;
            }
            return null;
        }

        private void ShowPage(TreeNode node)
        {
            // Group nodes carry no Tag, so selecting one leaves the current page on screen.
            if (node?.Tag is not string path) return;
            if (!_pages.TryGetValue(path, out var page)) return;

            _title.Text = page.Title;
            _desc.Text = page.Description ?? "";

            // The previous page's control is removed from the panel but not disposed.
            _rightHost.Controls.Clear();

            var c = page.GetControl();
            c.Dock = DockStyle.Fill;
            _rightHost.Controls.Add(c);
        }

        private void ApplySearch(string text)
        {
            // An empty or all-blank query restores the full tree.
            text = (text ?? "").Trim();

            if (text.Length == 0)
            {
                BindNav();
                SelectFirstLeaf();
                return;
            }

            // A page matches if the text appears in its path, title or description; a null title
            // or description counts as no match.
            var matched = _pages.Values.Where(p =>
                    p.Path.Contains(text, StringComparison.OrdinalIgnoreCase) ||
                    (p.Title?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (p.Description?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false))
                .Select(p => p.Path)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            _tree.BeginUpdate();
            _tree.Nodes.Clear();

            foreach (var path in matched.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                AddPathToTree(path);

            _tree.ExpandAll();
            _tree.EndUpdate();

            // If nothing matches, the tree is empty, nothing is selected and the right side keeps
            // showing the last page.
            SelectFirstLeaf();
        }

        private bool SaveAll()
        {
            try
            {
                // Applies every registered page, not only those visited; if one throws, the loop
                // stops and pages applied earlier keep their changes.
                foreach (var p in _pages.Values)
                    p.Apply();

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Apply failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private void Persist()
        {
            // Finds the first loaded type whose simple name is AppSettingsStore; assemblies whose
            // types cannot be loaded are skipped instead of failing the search.
            var t = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch { return Array.Empty<Type>(); } })
                .FirstOrDefault(x => x.Name == "AppSettingsStore");

            var save = t?.GetMethod("Save", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            // With no such type or no public static Save, nothing is saved and TryPersist still
            // reports success.
            if (save == null) return;

            save.Invoke(null, new object[] { _settings });
        }

        private bool TryPersist()
        {
            try
            {
                Persist();
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside a reflected call arrive wrapped in
                // TargetInvocationException, so the inner message is shown when there is one.
                var msg = (ex as System.Reflection.TargetInvocationException)?.InnerException?.Message ?? ex.Message;
                MessageBox.Show(this, msg, "Save failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private void MarkDirty()
        {
            _dirty = true;
            _btnApply.Enabled = true;
        }

        private void MarkClean()
        {
            _dirty = false;
            _btnApply.Enabled = false;
        }
    }
}
