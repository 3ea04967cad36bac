/*
 * Shows and edits the structure of one collection: its sites, its dropdown, geology and taxonomy
 * profiles, its archived items and its structure warnings. CollectionStructureService loads a
 * snapshot, which is drawn as a tree, and the selected node's details and action buttons fill the
 * right pane. Each action runs through RunUi, so an exception becomes an error box. A successful
 * action ends in MarkChanged, which sets StructureChanged and reloads and redraws the snapshot.
 * Before a site file is written, the optional closeOpenRecord callback is given that site's file
 * path. The host can read StructureChanged after the form closes.
 */
using System.Drawing;
using System.Windows.Forms;
using CalteMex.Collections.Setup;
using CalteMex.Collections.Structure.Restructuring;
using CalteMex.Licensing;
using CalteMex.Pbdb.Profiles;
using CalteMex.Help.WinForms;
using PhoneScanner;

namespace CalteMex.Collections.Structure;

public sealed class CollectionStructureManagerForm : Form
{
    /// <summary>
    /// Help context ids passed to HtmlHelpService. The ? button and the tree and details panes
    /// switch between them according to the selected node kind.
    /// </summary>
    private const int ManagerHelpContextId = 9960;
    private const int SiteHelpContextId = 9961;
    private const int ProfileHelpContextId = 9962;
    private const int ArchivedHelpContextId = 9963;

    private readonly CollectionDefinition _collection;
    private readonly Action<string>? _closeOpenRecord;
    /// <summary>
    /// Every load, create, rename, clone, archive and restore goes through this one service
    /// instance.
    /// </summary>
    private readonly CollectionStructureService _service = new();
    private readonly TreeView _tree = new() { Dock = DockStyle.Fill, HideSelection = false };
    private readonly Panel _details = new() { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(16) };
    private readonly ToolStripStatusLabel _status = new("Ready");
    private readonly ToolStrip _tool = new() { GripStyle = ToolStripGripStyle.Hidden };
    /// <summary>
    /// Stays null until the first successful load. Every action checks it and does nothing while it
    /// is null, so a failed first load leaves the form inert apart from Refresh.
    /// </summary>
    private CollectionStructureSnapshot? _snapshot;
    /// <summary>
    /// Updated by RenderSelection so that the toolbar ? button opens help for whatever is currently
    /// selected.
    /// </summary>
    private int _currentHelpContextId = ManagerHelpContextId;

    public CollectionStructureManagerForm(
        CollectionDefinition collection,
        Action<string>? closeOpenRecord = null)
    {
        // The collection is required because its display name and identity drive the title, the
        // tree root and every service call.
        _collection = collection ?? throw new ArgumentNullException(nameof(collection));
        _closeOpenRecord = closeOpenRecord;
        Text = $"Collection Structure Manager — {_collection.DisplayName}";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1180, 780);
        MinimumSize = new Size(900, 620);
        Font = new Font("Segoe UI", 9F);
        ShowIcon = false;
        HtmlHelpService.SetContext(this, ManagerHelpContextId);

        // BuildForm runs first so the tree and details panel are already docked in the form when
        // the first snapshot is rendered into them.
        BuildForm();
        LoadSnapshot();
    }

    /// <summary>
    /// True once any edit has been written during this session, including a PBDB setup save or a
    /// completed restructuring. Callers can use it to decide whether to refresh their own views.
    /// </summary>
    public bool StructureChanged { get; private set; }

    private void BuildForm()
    {
        // Refresh calls LoadSnapshot directly because LoadSnapshot catches and reports its own
        // errors. The other buttons go through RunUi.
        _tool.Items.Add(new ToolStripButton("Refresh", null, (_, _) => LoadSnapshot()));
        _tool.Items.Add(new ToolStripSeparator());
        _tool.Items.Add(new ToolStripButton("Add Site", null, (_, _) => RunUi(AddSite)));
        _tool.Items.Add(new ToolStripButton("New Dropdown Profile", null, (_, _) => RunUi(() => CreateProfile(CollectionProfileKind.Dropdown))));
        _tool.Items.Add(new ToolStripButton("New Geology Profile", null, (_, _) => RunUi(() => CreateProfile(CollectionProfileKind.Geology))));
        _tool.Items.Add(new ToolStripButton("New Taxonomy Profile", null, (_, _) => RunUi(() => CreateProfile(CollectionProfileKind.Taxonomy))));
        _tool.Items.Add(new ToolStripSeparator());
        _tool.Items.Add(new ToolStripButton("Safe Restructuring...", null, (_, _) => RunUi(() => OpenRestructuring())));
        _tool.Items.Add(new ToolStripSeparator());
        var toolHelp = new ToolStripButton("?")
        {
            ToolTipText = "Help for the selected Collection Structure Manager item",
            Alignment = ToolStripItemAlignment.Right
        };
        // Reads the field when clicked rather than capturing a value, so it always uses the latest
        // selection's context.
        toolHelp.Click += (_, _) => HtmlHelpService.ShowContext(this, _currentHelpContextId);
        _tool.Items.Add(toolHelp);
        _tool.Dock = DockStyle.Top;

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
        };
        split.Panel1.Controls.Add(_tree);
        split.Panel2.Controls.Add(_details);
        // Every selection change rebuilds the details pane from the node's Tag. This includes the
        // programmatic selection that RenderTree makes after a reload.
        _tree.AfterSelect += (_, _) => RenderSelection();
        // Sizing waits for Shown because the split container only has a handle and a real client
        // width at that point. UpdateSplitLayout returns early without them.
        Shown += (_, _) => UpdateSplitLayout(split, 350, 260, 480);

        var status = new StatusStrip();
        status.Items.Add(_status);

        // WinForms docks controls in reverse order of addition. The toolbar and status strip,
        // added later, claim the top and bottom edges first, and the Fill split takes the space
        // left between them.
        Controls.Add(split);
        Controls.Add(_tool);
        Controls.Add(status);
    }

    /// <summary>
    /// Positions the splitter near preferredDistance and applies the minimum widths that fit.
    /// Example with client width 1000 and splitter width 4: usable 996, distance 350, left minimum
    /// 260, right minimum min(480, 646) = 480, maximum distance max(260, 1000-480-4) = 516, final
    /// 350. At width 600 the right minimum shrinks to 246 and the final distance stays 350.
    /// </summary>
    private static void UpdateSplitLayout(
        SplitContainer split,
        int preferredDistance,
        int preferredMinLeft,
        int preferredMinRight)
    {
        // Without a handle or with a disposed control, ClientSize and SplitterDistance cannot be
        // used reliably, so the method does nothing.
        if (split.IsDisposed || !split.IsHandleCreated)
        {
            return;
        }

        int totalWidth = split.ClientSize.Width;

        if (totalWidth <= 0)
        {
            return;
        }

        // The splitter bar itself takes up width that neither panel can use.
        int usableWidth = Math.Max(
            0,
            totalWidth - split.SplitterWidth);

        if (usableWidth <= 0)
        {
            return;
        }

        // WinForms validates each MinimumSize against the current
        // definitive SplitterDistance. Reset both splitter constraints first so an
        // intermediate configuration such as SplitterDistance=350 with Panel1MinSize=480
        // cannot be observed while the form is opening.
        split.Panel1MinSize = 0;
        split.Panel2MinSize = 0;

        // The distance is clamped so it never exceeds the usable width. Setting it beyond the
        // available space would throw.
        int distance = Math.Clamp(
            preferredDistance,
            0,
            usableWidth);

        try
        {
            // If WinForms rejects the distance, the method stops before changing any minimums, so
            // the previous layout stays in place.
            split.SplitterDistance = distance;
        }
        catch (InvalidOperationException)
        {
            return;
        }

        // The left minimum never exceeds the distance just set. A larger minimum would conflict
        // with the current splitter position.
        int leftMin = Math.Min(preferredMinLeft, distance);

        // The right minimum is the preferred 480, reduced to whatever actually remains to the
        // right of the splitter. On a narrow window it can fall to zero.
        int rightMin = Math.Max(
            0,
            usableWidth - distance);

        rightMin = Math.Min(
            preferredMinRight,
            rightMin);

        split.Panel1MinSize = leftMin;
        split.Panel2MinSize = rightMin;

        // The value is read back from the control in case WinForms adjusted the assignment.
        int actualMinLeft = split.Panel1MinSize;

        // This is the largest splitter position that still leaves Panel2MinSize on the right. It
        // is floored at the left minimum so the clamp below has a valid range.
        int distanceMax = Math.Max(
            actualMinLeft,
            split.ClientSize.Width - split.Panel2MinSize - split.SplitterWidth);

        int finalDistance = Math.Clamp(
            distance,
            actualMinLeft,
            distanceMax);

        try
        {
            if (split.SplitterDistance != finalDistance)
            {
                split.SplitterDistance = finalDistance;
            }
        }
        catch (InvalidOperationException)
        {
            // Rare transient WinForms layout state; the splitter keeps its previous valid position.
        }
    }

    /// <summary>
    /// On failure the previous snapshot and tree stay as they were and only an error box appears.
    /// On success the status bar shows the site and profile counts.
    /// </summary>
    private void LoadSnapshot()
    {
        try
        {
            _snapshot = _service.Load(_collection);
            RenderTree();
            _status.Text = $"{_snapshot.Sites.Count:N0} site(s), {_snapshot.Profiles.Count:N0} profile(s)";
        }
        catch (Exception ex)
        {
            ShowError("Collection Structure Manager", ex);
        }
    }

    /// <summary>
    /// Rebuilds the whole tree from the snapshot. BeginUpdate/EndUpdate suppress redrawing while
    /// nodes are cleared and re-added.
    /// </summary>
    private void RenderTree()
    {
        if (_snapshot == null)
        {
            return;
        }

        _tree.BeginUpdate();
        _tree.Nodes.Clear();

        // Each selectable node carries a NodeTag pairing its kind with the object that
        // RenderSelection later casts back. Group nodes such as "Sites" and "Data Profiles" have
        // no Tag, so selecting one shows the generic prompt.
        var root = new TreeNode(_collection.DisplayName)
        {
            Tag = new NodeTag(NodeKind.Collection, _snapshot)
        };

        var sitesNode = new TreeNode($"Sites ({_snapshot.Sites.Count:N0})");
        // Sites are sorted by name with culture-aware, case-insensitive comparison, so "quarry"
        // and "Quarry" sort together.
        foreach (CollectionStructureSite site in _snapshot.Sites.OrderBy(site => site.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            sitesNode.Nodes.Add(new TreeNode(site.Name)
            {
                Tag = new NodeTag(NodeKind.Site, site)
            });
        }

        root.Nodes.Add(sitesNode);

        var profilesNode = new TreeNode("Data Profiles");
        profilesNode.Nodes.Add(CreateProfileGroup("Dropdown Profiles", CollectionProfileKind.Dropdown));
        profilesNode.Nodes.Add(CreateProfileGroup("Geology Profiles", CollectionProfileKind.Geology));
        profilesNode.Nodes.Add(CreateProfileGroup("Taxonomy Profiles", CollectionProfileKind.Taxonomy));
        root.Nodes.Add(profilesNode);

        // The Archived and Warnings branches are added only when they have entries, so an empty
        // collection shows just Sites and Data Profiles.
        if (_snapshot.ArchivedItems.Count > 0)
        {
            var archivedNode = new TreeNode($"Archived ({_snapshot.ArchivedItems.Count:N0})");
            foreach (CollectionStructureArchivedItem archived in _snapshot.ArchivedItems.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                archivedNode.Nodes.Add(new TreeNode($"{archived.Name} — {archived.Kind}")
                {
                    Tag = new NodeTag(NodeKind.Archived, archived)
                });
            }

            root.Nodes.Add(archivedNode);
        }

        if (_snapshot.Warnings.Count > 0)
        {
            root.Nodes.Add(new TreeNode($"Warnings ({_snapshot.Warnings.Count:N0})")
            {
                Tag = new NodeTag(NodeKind.Warnings, _snapshot.Warnings)
            });
        }

        _tree.Nodes.Add(root);
        root.Expand();
        sitesNode.Expand();
        profilesNode.Expand();
        // Selecting the root raises AfterSelect, so after every reload the details pane shows the
        // collection summary.
        _tree.SelectedNode = root;
        _tree.EndUpdate();
    }

    /// <summary>
    /// Builds one profile-kind group. Profiles whose file is absent are still listed, with a
    /// [MISSING] suffix, so references to them stay visible and can be repaired.
    /// </summary>
    private TreeNode CreateProfileGroup(string text, CollectionProfileKind kind)
    {
        var node = new TreeNode(text);
        if (_snapshot == null)
        {
            return node;
        }

        foreach (CollectionStructureProfile profile in _snapshot.ProfilesOf(kind))
        {
            string suffix = profile.Exists ? string.Empty : "  [MISSING]";
            node.Nodes.Add(new TreeNode(profile.Name + suffix)
            {
                Tag = new NodeTag(NodeKind.Profile, profile)
            });
        }

        return node;
    }

    /// <summary>
    /// Clears the pane first so the details of the previous selection never remain alongside the
    /// new ones.
    /// </summary>
    private void RenderSelection()
    {
        _details.Controls.Clear();

        if (_tree.SelectedNode?.Tag is not NodeTag tag)
        {
            AddMessage("Select a site or profile to view its settings.");
            return;
        }

        // Collection and Warnings nodes fall through to the manager-level help context.
        int helpContextId = tag.Kind switch
        {
            NodeKind.Site => SiteHelpContextId,
            NodeKind.Profile => ProfileHelpContextId,
            NodeKind.Archived => ArchivedHelpContextId,
            _ => ManagerHelpContextId
        };
        _currentHelpContextId = helpContextId;
        HtmlHelpService.SetContext(_tree, helpContextId);
        HtmlHelpService.SetContext(_details, helpContextId);

        switch (tag.Kind)
        {
            case NodeKind.Collection:
                RenderCollectionDetails();
                break;
            case NodeKind.Site:
                // These casts rely on RenderTree pairing each NodeKind with the matching object
                // type in its NodeTag.
                RenderSiteDetails((CollectionStructureSite)tag.Value);
                break;
            case NodeKind.Profile:
                RenderProfileDetails((CollectionStructureProfile)tag.Value);
                break;
            case NodeKind.Archived:
                RenderArchivedDetails((CollectionStructureArchivedItem)tag.Value);
                break;
            case NodeKind.Warnings:
                RenderWarnings((IReadOnlyList<string>)tag.Value);
                break;
            default:
                AddMessage("Select an item.");
                break;
        }
    }

    /// <summary>
    /// Summarises the collection. The profile counts come from ProfilesOf, so they include profiles
    /// whose files are missing.
    /// </summary>
    private void RenderCollectionDetails()
    {
        if (_snapshot == null)
        {
            return;
        }

        var panel = CreatePanel();
        panel.Controls.Add(CreateHeader(_collection.DisplayName));
        panel.Controls.Add(CreateInfo($"Data folder: {_snapshot.Paths.DataFolder}"));
        panel.Controls.Add(CreateInfo($"Sites: {_snapshot.Sites.Count:N0}"));
        panel.Controls.Add(CreateInfo($"Dropdown profiles: {_snapshot.ProfilesOf(CollectionProfileKind.Dropdown).Count():N0}"));
        panel.Controls.Add(CreateInfo($"Geology profiles: {_snapshot.ProfilesOf(CollectionProfileKind.Geology).Count():N0}"));
        panel.Controls.Add(CreateInfo($"Taxonomy profiles: {_snapshot.ProfilesOf(CollectionProfileKind.Taxonomy).Count():N0}"));
        panel.Controls.Add(CreateInfo("Sites own the profile assignments. Existing specimens keep their current profile references when a site assignment changes unless you explicitly use Phase 6 Safe Restructuring."));
        panel.Controls.Add(CreateActions(CreateActionButton("Safe Restructuring...", () => OpenRestructuring())));

        _details.Controls.Add(panel);
    }


    /// <summary>
    /// Shows a site's location and GPS, plus combos for its three profile assignments and buttons
    /// for site-level actions.
    /// </summary>
    private void RenderSiteDetails(CollectionStructureSite site)
    {
        if (_snapshot == null)
        {
            return;
        }

        var panel = CreatePanel();
        panel.Controls.Add(CreateHeader(site.Name));
        panel.Controls.Add(CreateInfo($"Location: {Join(site.Locality, site.Region, site.ProvinceState, site.Country)}"));
        // GPS is shown only when both coordinates are present, formatted to at most five decimals.
        // For example 51.4567891 is shown as 51.45679.
        panel.Controls.Add(CreateInfo(site.Latitude == null || site.Longitude == null
            ? "GPS: not set"
            : $"GPS: {site.Latitude.Value.ToString("0.#####")}, {site.Longitude.Value.ToString("0.#####")}"));

        panel.Controls.Add(CreateInfo($"Formation: {(string.IsNullOrWhiteSpace(site.Formation) ? "not set" : site.Formation)}"));

        ComboBox dropdown = CreateProfileCombo(CollectionProfileKind.Dropdown, site.DropdownProfile);
        ComboBox geology = CreateProfileCombo(CollectionProfileKind.Geology, site.GeologyProfile);
        ComboBox taxonomy = CreateProfileCombo(CollectionProfileKind.Taxonomy, site.TaxonomyProfile);

        panel.Controls.Add(CreateRow("Dropdown profile", dropdown));
        panel.Controls.Add(CreateRow("Geology profile", geology));
        panel.Controls.Add(CreateRow("Taxonomy profile", taxonomy));

        // Writes only the three profile names and nothing else about the site. The combos are read
        // when the button is clicked, not when the pane is built.
        Button saveProfiles = CreateActionButton("Save profile assignments", () =>
        {
            if (MessageBox.Show(
                    this,
                    "This changes the site defaults and therefore affects future specimens created from this site. Existing specimens are not changed. Continue?",
                    "Change site profiles",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information) != DialogResult.Yes)
            {
                return;
            }

            // Any open record for this site file is closed before the service rewrites it.
            _closeOpenRecord?.Invoke(site.FilePath);
            _service.UpdateSiteProfiles(site.FilePath, new SiteProfileSelection
            {
                DropdownProfile = GetComboValue(dropdown),
                GeologyProfile = GetComboValue(geology),
                TaxonomyProfile = GetComboValue(taxonomy)
            });
            MarkChanged("Site profile assignments updated.");
        });

        panel.Controls.Add(CreateActions(
            saveProfiles,
            CreateActionButton("Reapply to Existing Specimens...", () => OpenRestructuring(site)),
            CreateActionButton("PBDB Profile Builder...", () => ConfigurePbdb(site)),
            CreateActionButton("Clone Site...", () => CloneSite(site)),
            CreateActionButton("Rename Site...", () => RenameSite(site)),
            CreateActionButton("Archive Site...", () => ArchiveSite(site))));

        // Summarises the site's saved PBDB query, if any. ConfigurePbdb edits it.
        string queryText = site.PbdbProfileQuery == null
            ? "PBDB query: not configured"
            : $"PBDB query: {site.PbdbProfileQuery.DisplayName}";
        panel.Controls.Add(CreateInfo(queryText));

        _details.Controls.Add(panel);
    }

    /// <summary>
    /// For an existing profile, offers clone, rename, archive and safe migration. For a missing
    /// one, offers reference repair or recreating a file with the same kind and name.
    /// </summary>
    private void RenderProfileDetails(CollectionStructureProfile profile)
    {
        var panel = CreatePanel();
        panel.Controls.Add(CreateHeader(profile.Name));
        panel.Controls.Add(CreateInfo($"Type: {profile.Kind}"));
        panel.Controls.Add(CreateInfo($"Usage: {profile.UsageText}"));
        panel.Controls.Add(CreateInfo(profile.Exists ? $"File: {profile.FilePath}" : "Profile file is missing. Sites/specimens still reference this name."));

        if (profile.ReferencingSites.Count > 0)
        {
            // ReferencingSites is sorted with the default string ordering for display.
            panel.Controls.Add(CreateInfo("Sites: " + string.Join(", ", profile.ReferencingSites.OrderBy(name => name))));
        }

        if (profile.Exists)
        {
            panel.Controls.Add(CreateActions(
                CreateActionButton("Safe migrate / rename...", () => OpenRestructuring(profile: profile)),
                CreateActionButton("Clone...", () => CloneProfile(profile)),
                CreateActionButton("Rename...", () => RenameProfile(profile)),
                CreateActionButton("Archive...", () => ArchiveProfile(profile))));

            panel.Controls.Add(CreateInfo("Use the existing Dropdown, Geological Information, or Taxonomy Manager to edit the contents of this profile. Use this Structure Manager for profile names, assignment, cloning, archiving, and dependency-safe hierarchy changes."));
        }
        else
        {
            panel.Controls.Add(CreateActions(
                CreateActionButton("Repair references...", () => OpenRestructuring(profile: profile)),
                CreateActionButton("Create missing profile", () => CreateProfile(profile.Kind, profile.Name))));
        }

        _details.Controls.Add(panel);
    }

    /// <summary>
    /// Restore hands the whole archived item, along with the snapshot's paths, to the service and
    /// then reloads.
    /// </summary>
    private void RenderArchivedDetails(CollectionStructureArchivedItem item)
    {
        var panel = CreatePanel();
        panel.Controls.Add(CreateHeader(item.Name));
        panel.Controls.Add(CreateInfo($"Archived type: {item.Kind}"));
        panel.Controls.Add(CreateInfo(item.FilePath));
        panel.Controls.Add(CreateActions(CreateActionButton("Restore", () =>
        {
            if (_snapshot == null)
            {
                return;
            }

            _service.RestoreArchivedItem(_snapshot.Paths, item);
            MarkChanged($"Restored '{item.Name}'.");
        })));

        _details.Controls.Add(panel);
    }

    /// <summary>
    /// Each warning string becomes one bulleted label, in the order the snapshot holds them.
    /// </summary>
    private void RenderWarnings(IReadOnlyList<string> warnings)
    {
        var panel = CreatePanel();
        panel.Controls.Add(CreateHeader("Structure warnings"));
        foreach (string warning in warnings)
        {
            panel.Controls.Add(CreateInfo("• " + warning));
        }

        _details.Controls.Add(panel);
    }

    /// <summary>
    /// Creates a site from a blank editor. Cancel, or OK without a built definition, leaves
    /// everything unchanged.
    /// </summary>
    private void AddSite()
    {
        if (_snapshot == null)
        {
            return;
        }

        using var dialog = new SiteEditorForm(_snapshot, null, "Add Site");
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Site == null)
        {
            return;
        }

        _service.CreateSite(_snapshot.Paths, dialog.Site);
        MarkChanged($"Site '{dialog.Site.SiteName}' created.");
    }


    /// <summary>
    /// Seeds the editor from the source site with " Copy" appended to the name. The service
    /// receives both the source file path and the edited definition.
    /// </summary>
    private void CloneSite(CollectionStructureSite site)
    {
        if (_snapshot == null)
        {
            return;
        }

        SiteSetupDefinition seed = site.ToSetupDefinition();
        seed.SiteName = site.Name + " Copy";

        using var dialog = new SiteEditorForm(_snapshot, seed, "Clone Site");
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Site == null)
        {
            return;
        }

        _service.CloneSite(_snapshot.Paths, site.FilePath, dialog.Site);
        MarkChanged($"Site '{dialog.Site.SiteName}' cloned.");
    }

    /// <summary>
    /// Blank input returns early. So does a name that differs from the current one only by case or
    /// surrounding spaces: renaming "quarry" to " Quarry " does nothing.
    /// </summary>
    private void RenameSite(CollectionStructureSite site)
    {
        if (_snapshot == null)
        {
            return;
        }

        string? newName = PromptForText("Rename Site", "New site name:", site.Name);

        if (string.IsNullOrWhiteSpace(newName) || string.Equals(newName.Trim(), site.Name, StringComparison.CurrentCultureIgnoreCase))
        {
            return;
        }

        // The site file is about to be renamed, so any record open on it is closed first.
        _closeOpenRecord?.Invoke(site.FilePath);
        _service.RenameSite(_snapshot.Paths, site.FilePath, newName.Trim());
        MarkChanged($"Site renamed to '{newName.Trim()}'.");
    }

    private void ArchiveSite(CollectionStructureSite site)
    {
        if (_snapshot == null)
        {
            return;
        }

        // Archiving only runs after an explicit Yes.
        if (MessageBox.Show(
                this,
                $"Archive site '{site.Name}'? Existing specimens are not modified. The site file will be removed from the active Sites repository and can be restored from this manager.",
                "Archive Site",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        _closeOpenRecord?.Invoke(site.FilePath);
        _service.ArchiveSite(_snapshot.Paths, site.FilePath);
        MarkChanged($"Site '{site.Name}' archived.");
    }

    /// <summary>
    /// Prompts for a name and then delegates. Blank input or Cancel creates nothing. The name is
    /// passed as typed, without trimming.
    /// </summary>
    private void CreateProfile(CollectionProfileKind kind)
    {
        string? name = PromptForText($"New {kind} Profile", "Profile name:", $"New {kind} Profile");

        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        CreateProfile(kind, name);
    }

    /// <summary>
    /// Also used directly by "Create missing profile", which reuses the name the sites already
    /// reference.
    /// </summary>
    private void CreateProfile(CollectionProfileKind kind, string name)
    {
        if (_snapshot == null)
        {
            return;
        }

        _service.CreateProfile(_snapshot.Paths, kind, name);
        MarkChanged($"{kind} profile '{name}' created.");
    }


    /// <summary>
    /// The clone keeps the source profile's kind. Only the new name is asked for, defaulting to the
    /// source name plus " Copy".
    /// </summary>
    private void CloneProfile(CollectionStructureProfile profile)
    {
        if (_snapshot == null)
        {
            return;
        }

        string? name = PromptForText("Clone Profile", "New profile name:", profile.Name + " Copy");

        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        _service.CloneProfile(_snapshot.Paths, profile.Kind, profile.FilePath, name);
        MarkChanged($"{profile.Kind} profile cloned.");
    }

    private void RenameProfile(CollectionStructureProfile profile)
    {
        if (_snapshot == null)
        {
            return;
        }

        string? newName = PromptForText("Rename Profile", "New profile name:", profile.Name);

        if (string.IsNullOrWhiteSpace(newName))
        {
            return;
        }

        // Every site whose assignment for this kind matches the old name, case-insensitively, has
        // its open record closed before the rename. The result reports how many site references
        // were updated.
        foreach (CollectionStructureSite site in _snapshot.Sites.Where(site => SiteReferencesProfile(site, profile.Kind, profile.Name)))
        {
            _closeOpenRecord?.Invoke(site.FilePath);
        }

        CollectionStructureRenameResult result = _service.RenameProfile(_snapshot, profile.Kind, profile.Name, newName);
        MarkChanged($"Profile renamed to '{result.NewName}'. Updated {result.UpdatedSiteReferences:N0} site reference(s).");
    }

    /// <summary>
    /// After Yes the service is asked to archive by kind and name. If it throws, RunUi reports the
    /// message and MarkChanged is skipped.
    /// </summary>
    private void ArchiveProfile(CollectionStructureProfile profile)
    {
        if (_snapshot == null)
        {
            return;
        }

        if (MessageBox.Show(
                this,
                $"Archive profile '{profile.Name}'? This is allowed only when no sites or specimens reference it.",
                "Archive Profile",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        _service.ArchiveProfile(_snapshot, profile.Kind, profile.Name);
        MarkChanged($"Profile '{profile.Name}' archived.");
    }

    /// <summary>
    /// Opens the restructuring dialog, optionally focused on one site or one profile. The manager
    /// reloads only when the dialog reports a change.
    /// </summary>
    private void OpenRestructuring(
        CollectionStructureSite? site = null,
        CollectionStructureProfile? profile = null)
    {
        if (_snapshot == null)
        {
            return;
        }

        using var dialog = new SafeRestructuringForm(_collection, _snapshot, _closeOpenRecord, site, profile);
        dialog.ShowDialog(this);

        if (dialog.Changed)
        {
            StructureChanged = true;
            MarkChanged("Safe restructuring completed.");
        }
    }

    /// <summary>
    /// Edits a site's PBDB search and generation settings. It then optionally regenerates that
    /// site's profiles right away.
    /// </summary>
    private void ConfigurePbdb(CollectionStructureSite site)
    {
        if (_snapshot == null)
        {
            return;
        }

        using PbdbProfileBuilderForm form = new(
            site.PbdbProfileQuery?.Clone() ?? PbdbProfileQuery.FromSite(site.ToSetupDefinition(), 25d),
            site.PbdbGeneration);
        if (form.ShowDialog(this) != DialogResult.OK || form.SelectedQuery is null)
        {
            return;
        }

        // If the builder returns no generation options, default options are saved.
        PbdbProfileGenerationOptions generation = form.SelectedGenerationOptions ?? new PbdbProfileGenerationOptions();
        _closeOpenRecord?.Invoke(site.FilePath);
        _service.UpdateSitePbdbSetup(site.FilePath, form.SelectedQuery, generation);
        // Set here so the change is recorded even if the later refresh fails or is declined.
        StructureChanged = true;

        // Generation is offered only when enabled, and only when the PBDB advanced-tools
        // entitlement allows editing. Otherwise the entitlement message is shown and the saved
        // settings are kept.
        if (generation.IsEnabled)
        {
            EntitlementDecision pbdbDecision = EntitlementAuthorization.Evaluate(
                CalteMexFeature.PbdbAdvancedTools,
                EntitlementOperation.Edit);
            if (!pbdbDecision.IsAllowed)
            {
                MessageBox.Show(
                    this,
                    pbdbDecision.Message,
                    "PBDB Profile Generation",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            else if (MessageBox.Show(
                         this,
                         "The PBDB search has been saved. Generate/refresh the selected profiles now? An internet connection is required and larger searches can take time.",
                         "Refresh PBDB Profiles",
                         MessageBoxButtons.YesNo,
                         MessageBoxIcon.Information) == DialogResult.Yes)
            {
                // The site is reloaded from disk because the held snapshot predates the save just
                // made. Full paths are compared so differing relative forms still match. First
                // throws if no site matches, which RunUi reports.
                CollectionStructureSite refreshedSite = _service.Load(_collection).Sites.First(candidate => Path.GetFullPath(candidate.FilePath) == Path.GetFullPath(site.FilePath));
                // The plan is a one-site plan so that generation covers only this site.
                CollectionSetupPlan plan = new()
                {
                    Collection = _collection
                };
                plan.Sites.Add(refreshedSite.ToSetupDefinition());
                using GenerationProgressForm progressForm = new(plan, _snapshot.Paths);
                progressForm.ShowDialog(this);
                // The summary uses a warning icon when any profile failed or the run was
                // cancelled.
                if (progressForm.Result is not null)
                {
                    MessageBox.Show(
                        this,
                        progressForm.Result.BuildSummary(),
                        "PBDB Profile Refresh",
                        MessageBoxButtons.OK,
                        progressForm.Result.HasFailures || progressForm.Result.WasCancelled
                            ? MessageBoxIcon.Warning
                            : MessageBoxIcon.Information);
                }
            }
        }

        MarkChanged("PBDB profile settings updated.");
    }

    private ComboBox CreateProfileCombo(CollectionProfileKind kind, string current)
    {
        var combo = new ComboBox
        {
            Width = 360,
            DropDownStyle = ComboBoxStyle.DropDownList
        };

        combo.Items.Add("<none>");
        if (_snapshot != null)
        {
            foreach (string name in _snapshot.ProfilesOf(kind)
                         .Where(profile => profile.Exists)
                         .Select(profile => profile.Name)
                         .Distinct(StringComparer.CurrentCultureIgnoreCase))
            {
                combo.Items.Add(name);
            }
        }

        if (!string.IsNullOrWhiteSpace(current) && !combo.Items.Cast<string>().Contains(current, StringComparer.CurrentCultureIgnoreCase))
        {
            combo.Items.Add(current);
        }

        int found = combo.Items.Cast<string>().ToList().FindIndex(name => string.Equals(name, string.IsNullOrWhiteSpace(current) ? "<none>" : current, StringComparison.CurrentCultureIgnoreCase));
        combo.SelectedIndex = Math.Max(0, found);
        return combo;
    }

    /// <summary>
    /// Reads the site's assignment for the given kind and compares it case-insensitively. An
    /// unlisted kind reads as an empty string.
    /// </summary>
    private static bool SiteReferencesProfile(CollectionStructureSite site, CollectionProfileKind kind, string name)
    {
        string current = kind switch
        {
            CollectionProfileKind.Dropdown => site.DropdownProfile,
            CollectionProfileKind.Geology => site.GeologyProfile,
            CollectionProfileKind.Taxonomy => site.TaxonomyProfile,
            _ => string.Empty
        };

        return string.Equals(current, name, StringComparison.CurrentCultureIgnoreCase);
    }

    private static string GetComboValue(ComboBox combo)
    {
        return string.Equals(combo.SelectedItem?.ToString(), "<none>", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : combo.SelectedItem?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Every successful edit ends here. The reload rebuilds the tree, so selection returns to the
    /// root and the details of the edited item are replaced.
    /// </summary>
    private void MarkChanged(string message)
    {
        StructureChanged = true;
        _status.Text = message;
        LoadSnapshot();
    }

    /// <summary>
    /// Top-docked and auto-sized so the content stacks vertically and the AutoScroll details panel
    /// can scroll when it grows tall.
    /// </summary>
    private FlowLayoutPanel CreatePanel()
    {
        return new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(4)
        };
    }

    private static Label CreateHeader(string text)
    {
        return new Label
        {
            Text = text,
            AutoSize = true,
            Font = new Font("Segoe UI", 14f, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 12)
        };
    }

    /// <summary>
    /// A MaximumSize height of 0 leaves height unbounded, so long text wraps at 720 pixels and the
    /// label grows downward.
    /// </summary>
    private static Label CreateInfo(string text)
    {
        return new Label
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(720, 0),
            Margin = new Padding(0, 3, 0, 8)
        };
    }

    /// <summary>
    /// Uses a fixed layout: a 180-pixel label, with the control placed at x = 190 in a 760 by 38
    /// row.
    /// </summary>
    private static Panel CreateRow(string label, Control control)
    {
        var panel = new Panel
        {
            Width = 760,
            Height = 38,
            Margin = new Padding(0, 2, 0, 2)
        };

        var title = new Label
        {
            Text = label,
            Width = 180,
            Height = 30,
            TextAlign = ContentAlignment.MiddleLeft
        };

        control.Left = 190;
        control.Top = 3;
        panel.Controls.Add(title);
        panel.Controls.Add(control);
        return panel;
    }

    /// <summary>
    /// Buttons wrap onto further lines when the pane is too narrow for one row.
    /// </summary>
    private static FlowLayoutPanel CreateActions(params Button[] buttons)
    {
        var panel = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0, 12, 0, 8)
        };
        panel.Controls.AddRange(buttons);
        return panel;
    }

    /// <summary>
    /// Every action button goes through RunUi, so a failing service call shows an error instead of
    /// escaping the click handler.
    /// </summary>
    private Button CreateActionButton(string text, Action action)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            MinimumSize = new Size(115, 30),
            Margin = new Padding(0, 0, 8, 6)
        };

        button.Click += (_, _) => RunUi(action);
        return button;
    }

    /// <summary>
    /// Catches any exception from the action and shows its message in an error box. The form stays
    /// open and the snapshot is not reloaded.
    /// </summary>
    private void RunUi(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            ShowError("Collection Structure Manager", ex);
        }
    }

    private void AddMessage(string text)
    {
        _details.Controls.Add(CreateInfo(text));
    }

    /// <summary>
    /// Skips blank parts and drops case-insensitive duplicates, then joins the rest. For example
    /// ("Quarry 3", "Alberta", "alberta", "Canada") gives "Quarry 3, Alberta, Canada". All blank
    /// gives "not set".
    /// </summary>
    private static string Join(params string[] values)
    {
        string joined = string.Join(", ", values.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.CurrentCultureIgnoreCase));
        return string.IsNullOrWhiteSpace(joined) ? "not set" : joined;
    }

    /// <summary>
    /// Returns the raw text on OK and null on Cancel or close. Callers handle blank input and any
    /// trimming themselves.
    /// </summary>
    private static string? PromptForText(string title, string message, string initialValue)
    {
        using var form = new Form
        {
            Text = title,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            ClientSize = new Size(480, 130),
            MinimizeBox = false,
            MaximizeBox = false,
            ShowIcon = false
        };

        var label = new Label { Left = 16, Top = 16, Width = 440, Text = message };
        var textBox = new TextBox { Left = 16, Top = 42, Width = 440, Text = initialValue };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 276, Top = 82, Width = 85 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 371, Top = 82, Width = 85 };
        form.Controls.AddRange(new Control[] { label, textBox, ok, cancel });
        form.AcceptButton = ok;
        form.CancelButton = cancel;

        return form.ShowDialog() == DialogResult.OK ? textBox.Text : null;
    }

    private static void ShowError(string title, Exception exception)
    {
        MessageBox.Show(
            exception.Message,
            title,
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }

    /// <summary>
    /// Identifies what a tree node's Tag holds, and so which renderer and help context apply.
    /// </summary>
    private enum NodeKind { Collection, Site, Profile, Archived, Warnings }

    private sealed record NodeTag(NodeKind Kind, object Value);
    /// <summary>
    /// A modal editor for a site definition, used for both adding and cloning. Site is set only
    /// when OK passes validation, and callers read it after ShowDialog returns OK.
    /// </summary>
    private sealed class SiteEditorForm : Form
    {
        private readonly TextBox _name = new();
        private readonly TextBox _formation = new();
        private readonly TextBox _country = new();
        private readonly TextBox _province = new();
        private readonly TextBox _region = new();
        private readonly TextBox _locality = new();
        /// <summary>
        /// Latitude is limited to -90..90 and longitude to -180..180.
        /// </summary>
        private readonly NumericUpDown _lat = CreateGpsNumeric(-90, 90);
        private readonly NumericUpDown _lon = CreateGpsNumeric(-180, 180);
        private readonly CheckBox _useGps = new() { Text = "Use GPS coordinates", AutoSize = true };
        private readonly ComboBox _dropdown = new();
        private readonly ComboBox _geology = new();
        private readonly ComboBox _taxonomy = new();

        public SiteEditorForm(
            CollectionStructureSnapshot snapshot,
            SiteSetupDefinition? initial,
            string title)
        {
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(640, 500);
            MinimizeBox = false;
            MaximizeBox = false;
            ShowIcon = false;
            HtmlHelpService.SetContext(this, SiteHelpContextId);

            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(16),
                ColumnCount = 2,
                RowCount = 12
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            Controls.Add(table);

            AddRow(table, 0, "Site name", _name);
            AddRow(table, 1, "Formation", _formation);
            AddRow(table, 2, "Country", _country);
            AddRow(table, 3, "Province/state", _province);
            AddRow(table, 4, "Region", _region);
            AddRow(table, 5, "Locality", _locality);

            // The GPS checkbox sits in row 6 and the latitude and longitude inputs in row 7, both
            // in the value column.
            table.Controls.Add(_useGps, 1, 6);
            var gpsPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
            _lat.Width = 130;
            _lon.Width = 130;
            gpsPanel.Controls.Add(new Label { Text = "Lat", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            gpsPanel.Controls.Add(_lat);
            gpsPanel.Controls.Add(new Label { Text = "Lon", AutoSize = true, Padding = new Padding(8, 6, 0, 0) });
            gpsPanel.Controls.Add(_lon);
            table.Controls.Add(gpsPanel, 1, 7);

            // Profile lists are filled before Populate runs so that SelectProfile can find the
            // site's assigned names.
            LoadProfiles(snapshot, _dropdown, CollectionProfileKind.Dropdown);
            LoadProfiles(snapshot, _geology, CollectionProfileKind.Geology);
            LoadProfiles(snapshot, _taxonomy, CollectionProfileKind.Taxonomy);
            AddRow(table, 8, "Dropdown profile", _dropdown);
            AddRow(table, 9, "Geology profile", _geology);
            AddRow(table, 10, "Taxonomy profile", _taxonomy);

            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft
            };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 90 };
            var ok = new Button { Text = "OK", Width = 90 };
            // OK has no DialogResult of its own, so SaveAndClose can keep the dialog open when
            // validation fails. Because it is the AcceptButton, Enter runs the same check.
            ok.Click += (_, _) => SaveAndClose();
            var help = new Button { Text = "?", Width = 38, TabStop = false };
            help.Click += (_, _) => HtmlHelpService.ShowContext(this, SiteHelpContextId);
            HtmlHelpService.SetContext(help, SiteHelpContextId);
            buttonPanel.Controls.Add(cancel);
            buttonPanel.Controls.Add(ok);
            buttonPanel.Controls.Add(help);
            table.Controls.Add(buttonPanel, 1, 11);

            AcceptButton = ok;
            CancelButton = cancel;

            if (initial != null)
            {
                Populate(initial);
            }
        }

        public SiteSetupDefinition? Site { get; private set; }

        private void Populate(SiteSetupDefinition site)
        {
            _name.Text = site.SiteName;
            _formation.Text = site.FormationName;
            _country.Text = site.Location?.Country ?? "";
            _province.Text = site.Location?.ProvinceState ?? "";
            _region.Text = site.Location?.Region ?? "";
            _locality.Text = site.Location?.Locality ?? "";
            // GPS is switched on only when both coordinates are stored. A lone coordinate still
            // fills its box but stays unused unless the user ticks the box.
            _useGps.Checked = site.Location?.Latitude != null && site.Location.Longitude != null;
            if (site.Location?.Latitude is { } latitude)
            {
                _lat.Value = (decimal)latitude;
            }

            if (site.Location?.Longitude is { } longitude)
            {
                _lon.Value = (decimal)longitude;
            }

            SelectProfile(_dropdown, site.DropdownProfile);
            SelectProfile(_geology, site.GeologyProfile);
            SelectProfile(_taxonomy, site.TaxonomyProfile);
        }

        /// <summary>
        /// Requires a non-blank name. All text is trimmed before building the definition.
        /// Coordinates are saved only when GPS is ticked and are null otherwise.
        /// </summary>
        private void SaveAndClose()
        {
            if (string.IsNullOrWhiteSpace(_name.Text))
            {
                MessageBox.Show(
                    this,
                    "Enter a site name.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            Site = new SiteSetupDefinition
            {
                SiteName = _name.Text.Trim(),
                FormationName = _formation.Text.Trim(),
                DropdownProfile = GetSelectedProfile(_dropdown),
                GeologyProfile = GetSelectedProfile(_geology),
                TaxonomyProfile = GetSelectedProfile(_taxonomy),
                Location = new SiteLocationSetup
                {
                    Country = _country.Text.Trim(),
                    ProvinceState = _province.Text.Trim(),
                    Region = _region.Text.Trim(),
                    Locality = _locality.Text.Trim(),
                    Latitude = _useGps.Checked ? (double)_lat.Value : null,
                    Longitude = _useGps.Checked ? (double)_lon.Value : null
                }
            };
            // DialogResult is set before Close so ShowDialog returns OK to the caller.
            DialogResult = DialogResult.OK;
            Close();
        }

        private static NumericUpDown CreateGpsNumeric(decimal minimum, decimal maximum)
        {
            return new NumericUpDown
            {
                Minimum = minimum,
                Maximum = maximum,
                DecimalPlaces = 6,
                Increment = 0.0001M
            };
        }

        /// <summary>
        /// Each call adds a fixed 36-pixel row style and docks the label and control to fill their
        /// cells.
        /// </summary>
        private static void AddRow(TableLayoutPanel table, int row, string label, Control control)
        {
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            table.Controls.Add(new Label
            {
                Text = label,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            }, 0, row);
            control.Dock = DockStyle.Fill;
            table.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// Unlike the manager's combo, this list does not remove duplicate names and does not
        /// append missing profiles. Only profiles whose file exists are listed.
        /// </summary>
        private static void LoadProfiles(
            CollectionStructureSnapshot snapshot,
            ComboBox combo,
            CollectionProfileKind kind)
        {
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.Items.Add("<none>");
            foreach (string name in snapshot.ProfilesOf(kind)
                         .Where(profile => profile.Exists)
                         .Select(profile => profile.Name))
            {
                combo.Items.Add(name);
            }

            combo.SelectedIndex = 0;
        }

        private static void SelectProfile(ComboBox combo, string value)
        {
            string target = string.IsNullOrWhiteSpace(value) ? "<none>" : value;
            int index = combo.Items.Cast<string>().ToList().FindIndex(
                item => string.Equals(item, target, StringComparison.CurrentCultureIgnoreCase));
            if (index >= 0)
            {
                combo.SelectedIndex = index;
            }
        }

        private static string GetSelectedProfile(ComboBox combo)
        {
            return string.Equals(
                combo.SelectedItem?.ToString(),
                "<none>",
                StringComparison.OrdinalIgnoreCase)
                ? ""
                : combo.SelectedItem?.ToString() ?? "";
        }
    }

}
