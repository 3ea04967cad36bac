/*
 * Lets the user edit a record's stratigraphic sections in a working copy and write them back on
 * OK. The constructor clones and normalizes the record's sections, keeps their JSON as a baseline,
 * builds the toolbar, tree, property grid and canvas, and selects the target node or the first
 * node. Every add or remove rebuilds the tree from the copy. Each node's Tag holds the model
 * object it shows, and this links the tree, property grid and canvas selections. Accept validates,
 * compares JSON with the baseline, writes a clone and the exported image path into the record, and
 * calls the save callback, restoring the old values when it reports a failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Stratigraphy;

namespace WinFormsMdiPrototype
{
    /// <summary>
    /// Builds the measured sections of a site record: sections hold formations, members, beds and
    /// horizons, edited in a tree with a property grid beside the drawn column. The dialog edits a
    /// copy; OK writes the copy into the record, draws the column image the record points at, and,
    /// when a save callback is given, saves the record through it (a failed save puts the record
    /// back as it was and keeps the dialog open).
    /// </summary>
    public sealed class StratigraphicColumnBuilderForm : Form
    {
        private readonly MuseumSpecimenRecord _record;
        private readonly bool _readOnly;
        private readonly string? _loadedPath;
        /// <summary>
        /// Returns null or blank on success and error text on failure; Accept shows that text and
        /// rolls the record back.
        /// </summary>
        private readonly Func<string?>? _saveRecord;
        private readonly Action<IReadOnlyList<string>, string>? _openExplorerScope;
        private readonly Action? _openMatrix;
        /// <summary>
        /// The working copy the dialog edits; the record receives only a clone of it, in Accept.
        /// </summary>
        private readonly StratigraphicSectionCollection _sections;
        /// <summary>
        /// JSON of the copy as loaded; Accept compares against it ordinally to decide HasChanges.
        /// </summary>
        private readonly string _originalSectionsJson;

        private readonly TreeView _tree = new() { Dock = DockStyle.Fill, HideSelection = false };
        private readonly PropertyGrid _properties = new() { Dock = DockStyle.Fill, ToolbarVisible = false, HelpVisible = true };
        private readonly StratigraphicColumnCanvas _canvas = new() { Dock = DockStyle.Fill };
        private readonly ToolStrip _toolbar = new() { GripStyle = ToolStripGripStyle.Hidden };
        private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 22, TextAlign = ContentAlignment.MiddleLeft };
        /// <summary>
        /// Buttons that change the structure; they are disabled in read-only mode, unlike zoom, fit
        /// and print.
        /// </summary>
        private readonly List<ToolStripItem> _editItems = new();

        public StratigraphicColumnBuilderForm(MuseumSpecimenRecord record, bool readOnly)
            : this(record, readOnly, null, null, null, null, null, null, null)
        {
        }

        public StratigraphicColumnBuilderForm(
            MuseumSpecimenRecord record,
            bool readOnly,
            string? loadedPath,
            Action<string>? openRecord,
            Func<string, StratigraphicSpecimenPosition, string>? persistSpecimenPosition,
            Func<string?>? saveRecord,
            StratigraphicSelectionTarget? target,
            Action<IReadOnlyList<string>, string>? openExplorerScope,
            Action? openMatrix)
        {
            _record = record ?? throw new ArgumentNullException(nameof(record));
            _readOnly = readOnly;
            _loadedPath = loadedPath;
            _saveRecord = saveRecord;
            _openExplorerScope = openExplorerScope;
            _openMatrix = openMatrix;
            // Cloning leaves the record's sections untouched until OK, and Normalize runs on the
            // copy only.
            _sections = StratigraphicSectionService.Clone(_record.GeologyAndContext?.StratigraphicSections);
            StratigraphicSectionService.Normalize(_sections);
            // Taken after normalizing, so only the user's edits count as changes.
            _originalSectionsJson = SerializeSections();

            Text = readOnly ? "Stratigraphic Column Builder (read-only)" : "Stratigraphic Column Builder";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1180, 760);
            MinimumSize = new Size(860, 560);
            ShowInTaskbar = false;

            BuildLayout();
            RefreshTree();
            // Setting SelectedNode raises AfterSelect, so the property grid and canvas follow.
            // When a target is given but matches nothing, the first-node fallback is not used.
            if (target != null)
                SelectTarget(target);
            else if (_tree.Nodes.Count > 0)
                _tree.SelectedNode = _tree.Nodes[0];
            UpdateStatus();
        }

        /// <summary>True once OK has written sections that differ from the record's.</summary>
        public bool HasChanges { get; private set; }

        private void BuildLayout()
        {
            // Each button looks up the nearest selected ancestor of the parent type; with a
            // horizon selected, "Add bed" walks up to its member and appends a bed there.
            AddEditButton("Add section", () => AddChild(_sections, null));
            AddEditButton("Add formation", () => AddChild(FindSelected<StratigraphicSectionDefinition>(), typeof(StratigraphicFormationDefinition)));
            AddEditButton("Add member", () => AddChild(FindSelected<StratigraphicFormationDefinition>(), typeof(StratigraphicMemberDefinition)));
            AddEditButton("Add bed", () => AddChild(FindSelected<StratigraphicMemberDefinition>(), typeof(StratigraphicBedDefinition)));
            AddEditButton("Add horizon", () => AddChild(FindSelected<StratigraphicBedDefinition>(), typeof(StratigraphicHorizonDefinition)));
            AddEditButton("Remove", RemoveSelected);
            _toolbar.Items.Add(new ToolStripSeparator());
            _toolbar.Items.Add(new ToolStripButton("Zoom in", null, (_, _) => _canvas.ZoomIn()));
            _toolbar.Items.Add(new ToolStripButton("Zoom out", null, (_, _) => _canvas.ZoomOut()));
            _toolbar.Items.Add(new ToolStripButton("Fit", null, (_, _) => _canvas.FitToViewport()));
            _toolbar.Items.Add(new ToolStripButton("Print…", null, (_, _) => PrintColumn()));
            if (_openMatrix != null)
                _toolbar.Items.Add(new ToolStripButton("Collection matrix…", null, (_, _) => _openMatrix()));
            if (_openExplorerScope != null)
                _toolbar.Items.Add(new ToolStripButton("Open this site in the explorer…", null, (_, _) => OpenSiteInExplorer()));

            var ok = new Button { Text = _readOnly ? "Close" : "OK", AutoSize = true };
            // Cancel closes with DialogResult.Cancel and never runs Accept, so the record keeps
            // its values. It is hidden in read-only mode, where OK acts as Close.
            var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel, Visible = !_readOnly };
            var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(8), FlowDirection = FlowDirection.RightToLeft };
            footer.Controls.Add(cancel);
            // Right-to-left flow places the first control added at the right edge, so Cancel sits
            // right of OK.
            footer.Controls.Add(ok);
            ok.Click += (_, _) => Accept();
            AcceptButton = ok;
            CancelButton = cancel;

            var left = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 330 };
            left.Panel1.Controls.Add(_tree);
            left.Panel2.Controls.Add(_properties);
            var main = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 380 };
            main.Panel1.Controls.Add(left);
            main.Panel2.Controls.Add(_canvas);

            // The fill control is added first, so it takes the space left after the status label,
            // toolbar and footer are docked.
            Controls.Add(main);
            Controls.Add(_status);
            Controls.Add(_toolbar);
            Controls.Add(footer);

            _properties.PropertySort = PropertySort.Categorized;
            _tree.AfterSelect += (_, _) => ShowSelection();
            _properties.PropertyValueChanged += (_, _) =>
            {
                if (_readOnly)
                    return;
                // The node text comes from Tag.ToString, so a property edit such as a rename
                // relabels just that node without rebuilding the tree.
                if (_tree.SelectedNode != null)
                    _tree.SelectedNode.Text = _tree.SelectedNode.Tag?.ToString();
                _canvas.RefreshSectionLayout();
                UpdateStatus();
            };
            // Clicking an object on the canvas selects its tree node, and that selection then
            // updates the property grid.
            _canvas.SelectedObjectChanged += (_, _) => SelectNodeFor(_canvas.SelectedObject);
        }

        private void AddEditButton(string text, Action action)
        {
            var button = new ToolStripButton(text, null, (_, _) => action()) { Enabled = !_readOnly };
            _toolbar.Items.Add(button);
            _editItems.Add(button);
        }

        private T? FindSelected<T>() where T : class
        {
            // Walks from the selected node up to the root and returns the first Tag of type T, so
            // selecting a descendant counts as selecting its ancestors. Returns null when nothing
            // is selected or no ancestor matches.
            for (TreeNode? node = _tree.SelectedNode; node != null; node = node.Parent)
            {
                if (node.Tag is T value)
                    return value;
            }

            return null;
        }

        /// <summary>Adds a new child under the given parent (a new section when the parent is the collection).</summary>
        private void AddChild(object? parent, Type? childType)
        {
            // The parent's runtime type chooses the list; childType is only used to name the kind
            // in the message. A null parent from FindSelected matches no case. A new bed is named
            // from the current count, so a member with 2 beds gets "Bed 3".
            object? child = parent switch
            {
                StratigraphicSectionCollection collection => Add(collection.Sections, new StratigraphicSectionDefinition()),
                StratigraphicSectionDefinition section => Add(section.Formations, new StratigraphicFormationDefinition()),
                StratigraphicFormationDefinition formation => Add(formation.Members, new StratigraphicMemberDefinition()),
                StratigraphicMemberDefinition member => Add(member.Beds, new StratigraphicBedDefinition { Name = "Bed " + (member.Beds.Count + 1) }),
                StratigraphicBedDefinition bed => Add(bed.Horizons, new StratigraphicHorizonDefinition()),
                _ => null
            };

            if (child == null)
            {
                // typeof(StratigraphicBedDefinition) becomes "bed", so the message reads "Select
                // where the new bed goes first."
                MessageBox.Show(this, $"Select where the new {childType?.Name.Replace("Stratigraphic", string.Empty).Replace("Definition", string.Empty).ToLowerInvariant()} goes first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The tree is rebuilt from the model, and the new object's node is then found by
            // reference and selected.
            RefreshTree();
            SelectNodeFor(child);
            UpdateStatus();
        }

        private static T Add<T>(List<T> list, T item)
        {
            list.Add(item);
            return item;
        }

        private void RemoveSelected()
        {
            TreeNode? node = _tree.SelectedNode;
            if (node?.Tag == null)
                return;

            // Button2 makes No the default, so pressing Enter removes nothing.
            if (MessageBox.Show(this, $"Remove '{node.Text}' and everything under it?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            // A section node has no parent, so the collection stands in as its parent and sections
            // go through the same tuple match. A pair that matches no case leaves the model
            // unchanged.
            object? parent = node.Parent?.Tag ?? _sections;
            switch (parent, node.Tag)
            {
                case (StratigraphicSectionCollection collection, StratigraphicSectionDefinition section): collection.Sections.Remove(section); break;
                case (StratigraphicSectionDefinition section, StratigraphicFormationDefinition formation): section.Formations.Remove(formation); break;
                case (StratigraphicFormationDefinition formation, StratigraphicMemberDefinition member): formation.Members.Remove(member); break;
                case (StratigraphicMemberDefinition member, StratigraphicBedDefinition bed): member.Beds.Remove(bed); break;
                case (StratigraphicBedDefinition bed, StratigraphicHorizonDefinition horizon): bed.Horizons.Remove(horizon); break;
            }

            RefreshTree();
            UpdateStatus();
        }

        private void RefreshTree()
        {
            _tree.BeginUpdate();
            try
            {
                // Every node is recreated with its model object as Tag, so any earlier node
                // references and the selection are lost; callers reselect afterwards.
                _tree.Nodes.Clear();
                foreach (StratigraphicSectionDefinition section in _sections.Sections)
                {
                    TreeNode sectionNode = _tree.Nodes.Add(section.ToString());
                    sectionNode.Tag = section;
                    foreach (StratigraphicFormationDefinition formation in section.Formations)
                    {
                        TreeNode formationNode = sectionNode.Nodes.Add(formation.ToString());
                        formationNode.Tag = formation;
                        foreach (StratigraphicMemberDefinition member in formation.Members)
                        {
                            TreeNode memberNode = formationNode.Nodes.Add(member.ToString());
                            memberNode.Tag = member;
                            foreach (StratigraphicBedDefinition bed in member.Beds)
                            {
                                TreeNode bedNode = memberNode.Nodes.Add(bed.ToString());
                                bedNode.Tag = bed;
                                foreach (StratigraphicHorizonDefinition horizon in bed.Horizons)
                                    bedNode.Nodes.Add(horizon.ToString()).Tag = horizon;
                            }
                        }
                    }
                }

                _tree.ExpandAll();
            }
            finally
            {
                _tree.EndUpdate();
            }

            // The canvas is laid out again after each rebuild, so it reflects the added or removed
            // objects.
            _canvas.RefreshSectionLayout();
        }

        private void ShowSelection()
        {
            object? selected = _tree.SelectedNode?.Tag;
            // The grid edits the selected object directly, which is part of the working copy.
            _properties.SelectedObject = selected;
            // A read-only dialog shows the values greyed, without letting them change.
            _properties.Enabled = selected != null && !_readOnly;

            StratigraphicSectionDefinition? section = FindSelected<StratigraphicSectionDefinition>();
            // The canvas section is assigned only when it differs, so moving between nodes of one
            // section keeps it in place.
            if (!ReferenceEquals(_canvas.Section, section))
                _canvas.Section = section;
            // A section is only drawn, not selected on the canvas; any other object is selected
            // there and scrolled into view.
            if (selected != null && !(selected is StratigraphicSectionDefinition))
                _canvas.SelectObject(selected, ensureVisible: true);

            foreach (ToolStripItem item in _editItems)
                item.Enabled = !_readOnly;
        }

        private void SelectNodeFor(object? value)
        {
            if (value == null)
                return;

            // Matching is by reference, so two objects with equal values still map to their own
            // nodes.
            TreeNode? found = Flatten(_tree.Nodes).FirstOrDefault(node => ReferenceEquals(node.Tag, value));
            if (found != null && !ReferenceEquals(_tree.SelectedNode, found))
                _tree.SelectedNode = found;
        }

        private void SelectTarget(StratigraphicSelectionTarget target)
        {
            // A non-blank HorizonId is matched against horizon Ids; when HorizonId is blank, the
            // bed Id is matched instead. If neither is found, the section Id is tried, and with no
            // match the tree keeps no selection.
            TreeNode? node = Flatten(_tree.Nodes).FirstOrDefault(n =>
                (!string.IsNullOrWhiteSpace(target.HorizonId) && n.Tag is StratigraphicHorizonDefinition horizon && horizon.Id == target.HorizonId)
                || (n.Tag is StratigraphicBedDefinition bed && bed.Id == target.BedId && string.IsNullOrWhiteSpace(target.HorizonId)));
            node ??= Flatten(_tree.Nodes).FirstOrDefault(n => n.Tag is StratigraphicSectionDefinition section && section.Id == target.SectionId);
            if (node != null)
                _tree.SelectedNode = node;
        }

        /// <summary>
        /// Yields nodes depth-first, each parent before its children, lazily as the caller
        /// enumerates.
        /// </summary>
        private static IEnumerable<TreeNode> Flatten(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                yield return node;
                foreach (TreeNode child in Flatten(node.Nodes))
                    yield return child;
            }
        }

        private void UpdateStatus()
        {
            IReadOnlyList<string> issues = StratigraphicSectionService.Validate(_sections);
            StratigraphicSectionDefinition? section = FindSelected<StratigraphicSectionDefinition>();
            // With a section selected, the summary reads like "Section A: 3 bed(s), 12.5 m"; the
            // 0.### format keeps at most three decimals, so 1.23456 shows as 1.235. Only the first
            // validation issue is appended.
            string summary = section == null
                ? $"{_sections.Sections.Count} section(s)"
                : $"{section}: {StratigraphicSectionService.GetBedCount(section)} bed(s), {StratigraphicSectionService.GetTotalThickness(section):0.###} m";
            _status.Text = issues.Count == 0 ? summary : $"{summary} — {issues[0]}";
        }

        private void PrintColumn()
        {
            if (_canvas.Section == null)
                return;

            using Bitmap bitmap = _canvas.CreateExportBitmap();
            // The bitmap and print document are disposed when the method returns, whether or not
            // the user printed.
            using var printDocument = new StratigraphicColumnPrintDocument(bitmap, _canvas.Section.ToString());
            using var dialog = new PrintDialog { Document = printDocument.Document, UseEXDialog = true };
            if (dialog.ShowDialog(this) == DialogResult.OK)
                printDocument.Document.Print();
        }

        private void OpenSiteInExplorer()
        {
            // Does nothing when the record has no file path yet.
            if (!string.IsNullOrWhiteSpace(_loadedPath))
                _openExplorerScope?.Invoke(new[] { _loadedPath! }, "Stratigraphic column — " + Path.GetFileNameWithoutExtension(_loadedPath));
        }

        private void Accept()
        {
            if (_readOnly)
            {
                // OK in read-only mode returns Cancel, so the caller sees no change.
                DialogResult = DialogResult.Cancel;
                Close();
                return;
            }

            IReadOnlyList<string> issues = StratigraphicSectionService.Validate(_sections);
            // At most ten issues are listed; answering No keeps the dialog open for more edits.
            if (issues.Count > 0 &&
                MessageBox.Show(this, "The sections have problems:\n\n" + string.Join("\n", issues.Take(10)) + "\n\nKeep them anyway?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }

            // Unchanged sections close with OK and HasChanges false, and nothing is written to the
            // record.
            HasChanges = !string.Equals(SerializeSections(), _originalSectionsJson, StringComparison.Ordinal);
            if (!HasChanges)
            {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            // The old values are kept for rollback; the old image path is also the fallback when
            // exporting a new image fails.
            GeologyAndContext? originalGeology = _record.GeologyAndContext;
            StratigraphicSectionCollection? originalSections = originalGeology?.StratigraphicSections;
            string? originalImagePath = originalGeology?.StratigraphicColumnImagePath;

            _record.GeologyAndContext ??= new GeologyAndContext();
            // An empty copy is stored as null, matching SerializeSections. A clone is stored so
            // that the record and the dialog's copy do not share objects.
            _record.GeologyAndContext.StratigraphicSections = _sections.Sections.Count == 0 ? null : StratigraphicSectionService.Clone(_sections);
            _record.GeologyAndContext.StratigraphicColumnImagePath = _sections.Sections.Count == 0 ? null : SaveColumnImage() ?? originalImagePath;

            // With no callback, failure is null and the save counts as a success.
            string? failure = _saveRecord?.Invoke();
            if (!string.IsNullOrWhiteSpace(failure))
            {
                // The record is put back so the unsaved sections do not stay in memory.
                if (originalGeology == null)
                {
                    _record.GeologyAndContext = null;
                }
                else
                {
                    originalGeology.StratigraphicSections = originalSections;
                    originalGeology.StratigraphicColumnImagePath = originalImagePath;
                }

                // HasChanges is cleared because nothing was kept. The dialog stays open, so the
                // user can retry or cancel.
                HasChanges = false;
                MessageBox.Show(this, failure, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// An empty collection serializes as the JSON literal null, so emptying every section of a
        /// record that had none reads as no change.
        /// </summary>
        private string SerializeSections() => JsonSerializer.Serialize(_sections.Sections.Count == 0 ? null : _sections);

        /// <summary>
        /// Draws the first section to a PNG beside the record file, or under the collection's site
        /// folder when the record has no file yet. Null when it cannot be written.
        /// </summary>
        private string? SaveColumnImage()
        {
            // Prefers the section shown on the canvas and falls back to the first section.
            StratigraphicSectionDefinition? section = _canvas.Section ?? _sections.Sections.FirstOrDefault();
            if (section == null)
                return null;

            try
            {
                // A record loaded from "site.json" gets "site.stratigraphic-column.png" in the
                // same folder. Without a path, the image goes in a StratigraphicColumns subfolder
                // of the sites folder or the temp folder, named by the record's UniqueId in "N"
                // form (32 hex digits), or by a new Guid.
                string path = !string.IsNullOrWhiteSpace(_loadedPath)
                    ? Path.Combine(Path.GetDirectoryName(_loadedPath)!, Path.GetFileNameWithoutExtension(_loadedPath) + ".stratigraphic-column.png")
                    : Path.Combine(CollectionDataPathProvider.SitesFolder ?? Path.GetTempPath(), "StratigraphicColumns", (_record.RecordIdentity?.UniqueId ?? Guid.NewGuid()).ToString("N") + ".png");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);

                // The canvas is switched for a moment to draw the chosen section, and the shown
                // section is put back afterwards.
                StratigraphicSectionDefinition? shown = _canvas.Section;
                _canvas.Section = section;
                using (Bitmap bitmap = _canvas.CreateExportBitmap())
                    bitmap.Save(path, ImageFormat.Png);
                _canvas.Section = shown;
                return path;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ExternalException)
            {
                return null;
            }
        }
    }
}
