/*
 * A dialog that previews and then applies changes to a collection's structure, in three areas:
 * moving profile references from one profile to another, reapplying a Site's profile defaults to
 * its specimens, and archiving profiles that the audit finds unused. Each area asks the
 * restructuring service for a plan built from the current snapshot, shows that plan in a read-only
 * preview, and enables its apply button only when the plan has changes. Changing an input on the
 * profile or Site tab discards that tab's pending plan, so an apply can only use a plan previewed
 * for the current choices. All three apply actions go through ApplyPlan, which asks for
 * confirmation, executes the plan, sets Changed, reloads the snapshot and repopulates the
 * controls. Every button action runs through Do, which turns any exception into an error message
 * box.
 */
using CalteMex.Help.WinForms;
using CalteMex.UI;

namespace CalteMex.Collections.Structure.Restructuring;

public sealed class SafeRestructuringForm : Form
{
    /// <summary>
    /// Kept so that ApplyPlan can reload a fresh snapshot of this collection after each successful
    /// execution.
    /// </summary>
    private readonly CollectionDefinition _collection;
    /// <summary>
    /// May be null; it is passed unchanged to the service's Execute call for every plan.
    /// </summary>
    private readonly Action<string>? _closeOpenRecord;
    private readonly CollectionStructureService _structureService = new();
    private readonly CollectionRestructuringService _service = new();
    /// <summary>
    /// Every plan and audit is built from this snapshot; ApplyPlan replaces it after each apply, so
    /// later previews see the files as they now are.
    /// </summary>
    private CollectionStructureSnapshot _snapshot;
    /// <summary>
    /// Pending previewed plans. Null means nothing has been previewed, or the preview was
    /// discarded; each apply method refuses to run unless its plan is non-null and has changes.
    /// </summary>
    private CollectionRestructuringPlan? _profilePlan, _sitePlan, _archivePlan;

    private readonly ComboBox _profileKind = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
    private readonly ComboBox _profileSource = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    /// <summary>
    /// An editable drop-down, unlike the source list, so a target name can be typed as well as
    /// chosen; the list itself only offers profiles that exist.
    /// </summary>
    private readonly ComboBox _profileTarget = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 300 };
    private readonly CheckBox _renameProfileFile = new() { Text = "Rename the source profile file when the target does not already exist", AutoSize = true, Checked = true };
    private readonly RichTextBox _profilePreview = BuildPreview();
    /// <summary>
    /// Disabled until a preview produces a plan with changes; the same holds for the Site and
    /// archive apply buttons.
    /// </summary>
    private readonly Button _profileApply = new() { Text = "Apply migration", AutoSize = true, Enabled = false };

    private readonly ComboBox _site = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330 };
    private readonly CheckBox _siteDropdown = new() { Text = "Dropdown profile", AutoSize = true, Checked = true };
    private readonly CheckBox _siteGeology = new() { Text = "Geology profile", AutoSize = true, Checked = true };
    private readonly CheckBox _siteTaxonomy = new() { Text = "Taxonomy profile", AutoSize = true, Checked = true };
    private readonly CheckBox _siteContext = new() { Text = "Also reapply Site geography and stratigraphy (preserves specimen acquisition data and observed lithology)", AutoSize = true };
    private readonly CheckBox _includeLegacy = new() { Text = "Include older specimens inferred from matching locality / formation / GPS (review carefully)", AutoSize = true };
    private readonly RichTextBox _sitePreview = BuildPreview();
    private readonly Button _siteApply = new() { Text = "Apply to matched specimens", AutoSize = true, Enabled = false };

    private readonly RichTextBox _auditText = BuildPreview();
    private readonly Button _archivePreviewButton = new() { Text = "Preview archive of unused profiles", AutoSize = true };
    private readonly Button _archiveApplyButton = new() { Text = "Apply unused-profile archive", AutoSize = true, Enabled = false };
    private readonly ToolStripStatusLabel _status = new("Ready");

    public SafeRestructuringForm(CollectionDefinition collection, CollectionStructureSnapshot snapshot, Action<string>? closeOpenRecord = null,
        CollectionStructureSite? initialSite = null, CollectionStructureProfile? initialProfile = null)
    {
        // Both arguments are required; the snapshot must be set before BuildUi, because selecting
        // the first profile type there already calls RefreshProfileChoices, which reads _snapshot.
        _collection = collection ?? throw new ArgumentNullException(nameof(collection));
        _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        _closeOpenRecord = closeOpenRecord;
        Text = "Safe Restructuring — " + _collection.DisplayName;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1080, 780); MinimumSize = new Size(900, 620); Font = new Font("Segoe UI", 9F); ShowIcon = false;
        HtmlHelpService.SetContext(this, HelpContextIds.SafeRestructuring);
        // The controls must exist before they are filled, and the audit runs last so the audit tab
        // has text as soon as the dialog opens.
        BuildUi();
        LoadSnapshotControls(initialSite, initialProfile);
        RunAudit();
    }

    /// <summary>
    /// Set only after the service's Execute returns without throwing; a declined or failed apply
    /// leaves it unchanged.
    /// </summary>
    public bool Changed { get; private set; }

    private void BuildUi()
    {
        var note = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 56, Padding = new Padding(12, 9, 12, 4), Text = "Phase 6 is preview-first. Applying a plan creates a transaction backup under Documents\\StructureRestructuringBackups, then validates the result and automatically rolls back if anything fails." };
        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(BuildProfileTab()); tabs.TabPages.Add(BuildSiteTab()); tabs.TabPages.Add(BuildAuditTab());
        // The keys repeat the tab captions set in the Build*Tab methods and are compared
        // ordinally, so a caption and its key must stay identical.
        ToolTabContextHelp.Configure(this, tabs, new Dictionary<string, ToolTabContextHelp.TabHelp>(StringComparer.Ordinal)
        {
            ["Profile Migration / Repair"] = new(HelpContextIds.SafeRestructuringProfileMigration, "Profile Migration / Repair"),
            ["Reapply Site Defaults"] = new(HelpContextIds.SafeRestructuringSiteDefaults, "Reapply Site Defaults"),
            ["Structure Audit"] = new(HelpContextIds.SafeRestructuringAudit, "Structure Audit")
        });
        HtmlHelpService.SetContext(_includeLegacy, HelpContextIds.SafeRestructuringLegacyMatching);
        HtmlHelpService.SetContext(_profileApply, HelpContextIds.SafeRestructuringTransactionBackup);
        HtmlHelpService.SetContext(_siteApply, HelpContextIds.SafeRestructuringTransactionBackup);
        HtmlHelpService.SetContext(_archiveApplyButton, HelpContextIds.SafeRestructuringTransactionBackup);
        var strip = new StatusStrip(); strip.Items.Add(_status);
        // WinForms docks the most recently added control first, so the fill-docked tabs are added
        // first and take whatever space remains after the note and the status strip.
        Controls.Add(tabs); Controls.Add(note); Controls.Add(strip);
    }

    private TabPage BuildProfileTab()
    {
        var page = new TabPage("Profile Migration / Repair") { Padding = new Padding(12) };
        var controls = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 160, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        controls.Controls.Add(Row("Profile type", _profileKind)); controls.Controls.Add(Row("Source profile/reference", _profileSource));
        controls.Controls.Add(Row("Target profile", _profileTarget)); controls.Controls.Add(_renameProfileFile);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, FlowDirection = FlowDirection.LeftToRight };
        var preview = new Button { Text = "Preview impact", AutoSize = true }; preview.Click += (_, _) => Do(CreateProfilePlan);
        _profileApply.Click += (_, _) => Do(ApplyProfilePlan); actions.Controls.Add(preview); actions.Controls.Add(_profileApply);
        var hint = new Label { Dock = DockStyle.Top, Height = 52, Padding = new Padding(0, 5, 0, 5), Text = "Use this for a true profile rename with existing specimens, for bulk reassignment to another existing profile, or to repair references to a missing profile. Exact record_identity profile fields are changed; specimen scientific/geological values are not otherwise rewritten." };
        // Same docking order: the fill preview is added first, and the controls panel, added last,
        // ends up at the very top.
        _profilePreview.Dock = DockStyle.Fill; page.Controls.Add(_profilePreview); page.Controls.Add(actions); page.Controls.Add(hint); page.Controls.Add(controls);
        // The items are boxed enum values, which lets SelectedItem be pattern-matched straight
        // back to CollectionProfileKind.
        _profileKind.Items.AddRange(Enum.GetValues<CollectionProfileKind>().Cast<object>().ToArray());
        _profileKind.SelectedIndexChanged += (_, _) => RefreshProfileChoices();
        _profileSource.SelectedIndexChanged += (_, _) => ClearProfilePlan();
        _profileTarget.TextChanged += (_, _) => ClearProfilePlan();
        _renameProfileFile.CheckedChanged += (_, _) => ClearProfilePlan();
        // Choosing the first type fires SelectedIndexChanged, which fills the source and target
        // lists for that type.
        if (_profileKind.Items.Count > 0) _profileKind.SelectedIndex = 0;
        return page;
    }

    private TabPage BuildSiteTab()
    {
        var page = new TabPage("Reapply Site Defaults") { Padding = new Padding(12) };
        var controls = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 180, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        controls.Controls.Add(Row("Site", _site));
        var profileRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        profileRow.Controls.Add(new Label { Text = "Apply:", AutoSize = true, Padding = new Padding(0, 4, 8, 0) });
        profileRow.Controls.Add(_siteDropdown); profileRow.Controls.Add(_siteGeology); profileRow.Controls.Add(_siteTaxonomy);
        controls.Controls.Add(profileRow); controls.Controls.Add(_siteContext); controls.Controls.Add(_includeLegacy);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, FlowDirection = FlowDirection.LeftToRight };
        var preview = new Button { Text = "Find specimens + Preview", AutoSize = true }; preview.Click += (_, _) => Do(CreateSitePlan);
        _siteApply.Click += (_, _) => Do(ApplySitePlan); actions.Controls.Add(preview); actions.Controls.Add(_siteApply);
        var hint = new Label { Dock = DockStyle.Top, Height = 68, Padding = new Padding(0, 5, 0, 5), Text = "Future specimens carry a durable Site ID link. Older specimens without that link are matched only by legacy site code unless you explicitly enable context inference. Context inference requires a strong, conflict-free combination of locality/formation/GPS and is always shown in the preview before writing." };
        _sitePreview.Dock = DockStyle.Fill; page.Controls.Add(_sitePreview); page.Controls.Add(actions); page.Controls.Add(hint); page.Controls.Add(controls);
        // Any change to the Site or to an option discards the pending Site plan and disables its
        // apply button.
        _site.SelectedIndexChanged += (_, _) => ClearSitePlan();
        _siteDropdown.CheckedChanged += (_, _) => ClearSitePlan(); _siteGeology.CheckedChanged += (_, _) => ClearSitePlan();
        _siteTaxonomy.CheckedChanged += (_, _) => ClearSitePlan(); _siteContext.CheckedChanged += (_, _) => ClearSitePlan(); _includeLegacy.CheckedChanged += (_, _) => ClearSitePlan();
        return page;
    }

    private TabPage BuildAuditTab()
    {
        var page = new TabPage("Structure Audit") { Padding = new Padding(12) };
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, FlowDirection = FlowDirection.LeftToRight };
        var run = new Button { Text = "Run audit", AutoSize = true }; run.Click += (_, _) => Do(RunAudit);
        // Builds and shows the archive plan. The status halves ProfileChangeCount, so a plan with
        // 6 profile-file operations is reported as 3 profiles.
        _archivePreviewButton.Click += (_, _) => Do(() => { _archivePlan = _service.BuildArchiveUnusedProfilesPlan(_snapshot); ShowPlan(_auditText, _archivePlan); _archiveApplyButton.Enabled = _archivePlan.HasChanges; _status.Text = $"Unused-profile archive preview: {_archivePlan.ProfileChangeCount / 2:N0} profile(s)."; });
        _archiveApplyButton.Click += (_, _) => Do(ApplyArchivePlan);
        toolbar.Controls.Add(run); toolbar.Controls.Add(_archivePreviewButton); toolbar.Controls.Add(_archiveApplyButton);
        var hint = new Label { Dock = DockStyle.Top, Height = 64, Padding = new Padding(0, 5, 0, 5), Text = "Broken profile references are profiles named by Sites/specimens whose JSON file is missing. Repair them in the Profile Migration / Repair tab by redirecting the missing name to an existing profile. Unused profiles have no Site or specimen references; they can be archived after preview." };
        _auditText.Dock = DockStyle.Fill; page.Controls.Add(_auditText); page.Controls.Add(toolbar); page.Controls.Add(hint);
        return page;
    }

    /// <summary>
    /// Rebuilds the Site list sorted by name, ignoring case, and selects the first Site; a
    /// requested Site or profile then overrides that, and a name that doesn't match leaves the
    /// first entry selected.
    /// </summary>
    private void LoadSnapshotControls(CollectionStructureSite? site = null, CollectionStructureProfile? profile = null)
    {
        _site.BeginUpdate(); _site.Items.Clear();
        foreach (var value in _snapshot.Sites.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)) _site.Items.Add(new SiteListItem(value));
        _site.EndUpdate(); if (_site.Items.Count > 0) _site.SelectedIndex = 0;
        if (site is not null) SelectSite(site.Name);
        // Setting the type only fires the refresh when the selection actually changes, so
        // RefreshProfileChoices is also called here directly before the source is matched by name.
        if (profile is not null) { _profileKind.SelectedItem = profile.Kind; RefreshProfileChoices(); SelectComboText(_profileSource, profile.Name); }
        else RefreshProfileChoices();
    }

    /// <summary>
    /// Repopulates the source and target lists for the chosen type while keeping the user's source
    /// choice and typed target. Missing profiles appear only in the source list, with a suffix,
    /// e.g. "Basalt  [MISSING]", because they can be repaired but not migrated to.
    /// </summary>
    private void RefreshProfileChoices()
    {
        // Returns without any change when no type is selected.
        if (_profileKind.SelectedItem is not CollectionProfileKind kind) return;
        var selectedSource = _profileSource.SelectedItem?.ToString() ?? string.Empty; var target = _profileTarget.Text;
        _profileSource.BeginUpdate(); _profileSource.Items.Clear();
        foreach (var item in _snapshot.ProfilesOf(kind)) _profileSource.Items.Add(item.Name + (item.Exists ? string.Empty : "  [MISSING]"));
        _profileSource.EndUpdate(); if (_profileSource.Items.Count > 0) _profileSource.SelectedIndex = 0;
        // The remembered text is stripped of the suffix before matching, so the same profile is
        // reselected even if it has since become missing or been restored; if it is gone, the
        // first entry stays selected.
        if (!string.IsNullOrWhiteSpace(selectedSource)) SelectComboText(_profileSource, selectedSource.Replace("  [MISSING]", string.Empty));
        _profileTarget.BeginUpdate(); _profileTarget.Items.Clear();
        foreach (var item in _snapshot.ProfilesOf(kind).Where(x => x.Exists)) _profileTarget.Items.Add(item.Name);
        // Restores the typed target after the list rebuild, then discards any plan built from the
        // old lists.
        _profileTarget.EndUpdate(); _profileTarget.Text = target;
        ClearProfilePlan();
    }

    /// <summary>
    /// Strips the display suffix and trims both names before the request is made. The request
    /// always updates both Sites and specimens, and only the file rename depends on the check box.
    /// </summary>
    private void CreateProfilePlan()
    {
        if (_profileKind.SelectedItem is not CollectionProfileKind kind) throw new InvalidOperationException("Choose a profile type.");
        var source = (_profileSource.SelectedItem?.ToString() ?? string.Empty).Replace("  [MISSING]", string.Empty).Trim();
        var target = _profileTarget.Text.Trim();
        _profilePlan = _service.BuildProfileMigrationPlan(_snapshot, new ProfileReferenceMigrationRequest
        {
            Kind = kind, SourceProfileName = source, TargetProfileName = target,
            RenameProfileFileWhenPossible = _renameProfileFile.Checked, UpdateSites = true, UpdateSpecimens = true
        });
        ShowPlan(_profilePreview, _profilePlan);
        // A preview that finds nothing to change leaves apply disabled, so an empty plan can never
        // be executed.
        _profileApply.Enabled = _profilePlan.HasChanges;
        _status.Text = $"Profile migration preview: {_profilePlan.SiteChangeCount:N0} site(s), {_profilePlan.SpecimenChangeCount:N0} specimen(s).";
    }

    /// <summary>
    /// Once ApplyPlan returns, the plan and preview are dropped so the next apply needs a new
    /// preview. If ApplyPlan throws, these steps are skipped and Do reports the error.
    /// </summary>
    private void ApplyProfilePlan()
    {
        if (_profilePlan is null || !_profilePlan.HasChanges) throw new InvalidOperationException("Preview the migration before applying it.");
        ApplyPlan(_profilePlan, "Apply this profile migration?"); _profilePlan = null; _profileApply.Enabled = false; _profilePreview.Clear();
    }

    private void CreateSitePlan()
    {
        // The combo holds SiteListItem wrappers, so the Site object is taken from the wrapper
        // rather than looked up by name.
        if (_site.SelectedItem is not SiteListItem item) throw new InvalidOperationException("Choose a Site.");
        _sitePlan = _service.BuildReapplySiteDefaultsPlan(_snapshot, item.Site, new SiteDefaultsReapplyOptions
        {
            ApplyDropdownProfile = _siteDropdown.Checked, ApplyGeologyProfile = _siteGeology.Checked, ApplyTaxonomyProfile = _siteTaxonomy.Checked,
            ApplyGeographyAndStratigraphy = _siteContext.Checked, IncludeLegacyContextMatches = _includeLegacy.Checked
        });
        ShowPlan(_sitePreview, _sitePlan); _siteApply.Enabled = _sitePlan.HasChanges; _status.Text = $"Site-default preview: {_sitePlan.SpecimenChangeCount:N0} matched specimen(s).";
    }

    private void ApplySitePlan()
    {
        if (_sitePlan is null || !_sitePlan.HasChanges) throw new InvalidOperationException("Find specimens and preview the Site-default operation before applying it.");
        ApplyPlan(_sitePlan, "Apply these Site defaults to the matched specimen records?"); _sitePlan = null; _siteApply.Enabled = false; _sitePreview.Clear();
    }

    /// <summary>
    /// Writes a plain-text report of broken references, unused profiles and scan warnings. A
    /// section heading appears only when that section has entries.
    /// </summary>
    private void RunAudit()
    {
        // The finally block restores the cursor even when the audit throws.
        UseWaitCursor = true;
        try
        {
            var audit = _service.Audit(_snapshot);
            var lines = new List<string> { $"STRUCTURE AUDIT — {DateTime.Now:g}", string.Empty, $"Broken profile references: {audit.BrokenProfileReferences.Count:N0}", $"Unused active profiles: {audit.UnusedProfiles.Count:N0}", $"Read/scan warnings: {audit.Warnings.Count:N0}", string.Empty };
            if (audit.BrokenProfileReferences.Count > 0)
            {
                lines.Add("BROKEN REFERENCES");
                foreach (var broken in audit.BrokenProfileReferences)
                {
                    lines.Add($"• {broken.Kind}: {broken.ProfileName} — {broken.SiteReferenceCount:N0} site(s), {broken.SpecimenReferenceCount:N0} specimen(s)");
                    // The list of referencing Sites is added only when there is at least one, so
                    // references held only by specimens show just the counts.
                    if (broken.ReferencingSites.Count > 0) lines.Add("  Sites: " + string.Join(", ", broken.ReferencingSites));
                }
                lines.Add(string.Empty);
            }
            if (audit.UnusedProfiles.Count > 0)
            {
                lines.Add("UNUSED ACTIVE PROFILES");
                foreach (var unused in audit.UnusedProfiles) lines.Add($"• {unused.Kind}: {unused.ProfileName}");
                lines.Add(string.Empty);
            }
            if (audit.Warnings.Count > 0) { lines.Add("SCAN WARNINGS"); lines.AddRange(audit.Warnings.Select(x => "• " + x)); }
            // This all-clear line needs both IsClean and an empty unused list.
            if (audit.IsClean && audit.UnusedProfiles.Count == 0) lines.Add("No broken references, unused profiles, or scan warnings were found.");
            _auditText.Text = string.Join(Environment.NewLine, lines);
            // A fresh audit discards any archive preview, so the archive must be previewed again
            // before it can be applied.
            _archivePlan = null; _archiveApplyButton.Enabled = false;
            _status.Text = "Structure audit complete.";
        }
        finally { UseWaitCursor = false; }
    }

    private void ApplyArchivePlan()
    {
        if (_archivePlan is null || !_archivePlan.HasChanges) throw new InvalidOperationException("Preview the unused-profile archive before applying it.");
        // The audit is rerun after applying so the tab lists the profiles that are still unused.
        ApplyPlan(_archivePlan, "Archive every unused profile listed in this preview?"); _archivePlan = null; _archiveApplyButton.Enabled = false; RunAudit();
    }

    /// <summary>
    /// The shared apply path. The confirmation lists the plan's counts and warnings; answering No
    /// returns before any change is made.
    /// </summary>
    private void ApplyPlan(CollectionRestructuringPlan plan, string prompt)
    {
        var warningSummary = plan.Warnings.Count == 0 ? string.Empty : Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, plan.Warnings.Select(x => "• " + x));
        var confirm = MessageBox.Show(this, prompt + Environment.NewLine + Environment.NewLine + $"Affected paths: {plan.AffectedFileCount:N0}\nSites: {plan.SiteChangeCount:N0}\nSpecimens: {plan.SpecimenChangeCount:N0}\nProfile-file operations: {plan.ProfileChangeCount:N0}" + warningSummary + Environment.NewLine + Environment.NewLine + "A transaction backup is created before any file is changed.", "Safe Restructuring — Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (confirm != DialogResult.Yes) return;
        UseWaitCursor = true;
        try
        {
            // If Execute throws, Changed stays false, the snapshot is not reloaded, and Do shows
            // the exception message.
            var result = _service.Execute(_snapshot, plan, _closeOpenRecord);
            Changed = true;
            MessageBox.Show(this, result.Message + Environment.NewLine + Environment.NewLine + "Transaction backup:" + Environment.NewLine + result.BackupFolder, "Safe Restructuring", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Reloads from the collection because the old snapshot describes the files as they
            // were before the change; plans built from it would be stale.
            _snapshot = _structureService.Load(_collection);
            // Any archive preview built from the old snapshot is discarded.
            _archivePlan = null; _archiveApplyButton.Enabled = false;
            // Called without arguments, so the first Site is selected; the profile type stays as
            // it was and the previous source is reselected by name if it still exists.
            LoadSnapshotControls();
            _status.Text = "Restructuring applied and validated.";
        }
        finally { UseWaitCursor = false; }
    }

    /// <summary>
    /// Formats a plan as text: title, summary, counts, warnings, notes, then the mutations. At most
    /// 500 mutations are listed; with 620, the first 500 appear followed by a line saying 120 more
    /// are not shown.
    /// </summary>
    private static void ShowPlan(RichTextBox box, CollectionRestructuringPlan plan)
    {
        var lines = new List<string> { plan.Title.ToUpperInvariant(), plan.Summary, string.Empty, $"Affected paths: {plan.AffectedFileCount:N0}", $"Site changes: {plan.SiteChangeCount:N0}", $"Specimen changes: {plan.SpecimenChangeCount:N0}", $"Profile-file operations: {plan.ProfileChangeCount:N0}", string.Empty };
        if (plan.Warnings.Count > 0) { lines.Add("WARNINGS"); lines.AddRange(plan.Warnings.Select(x => "• " + x)); lines.Add(string.Empty); }
        if (plan.Notes.Count > 0) { lines.Add("NOTES"); lines.AddRange(plan.Notes.Select(x => "• " + x)); lines.Add(string.Empty); }
        lines.Add("EXACT CHANGES");
        // Each mutation takes two text lines: its kind and description, then its indented path.
        foreach (var mutation in plan.Mutations.Take(500)) lines.Add($"• [{mutation.FileKind}] {mutation.Description}\n  {mutation.Path}");
        if (plan.Mutations.Count > 500) lines.Add($"… {plan.Mutations.Count - 500:N0} additional change(s) not displayed.");
        box.Text = string.Join(Environment.NewLine, lines);
    }

    private void ClearProfilePlan() { _profilePlan = null; _profileApply.Enabled = false; }
    private void ClearSitePlan() { _sitePlan = null; _siteApply.Enabled = false; }
    /// <summary>
    /// Selects the first Site whose name matches, ignoring case; if none matches, the current
    /// selection is kept.
    /// </summary>
    private void SelectSite(string name) { for (var i = 0; i < _site.Items.Count; i++) { if (_site.Items[i] is SiteListItem site && string.Equals(site.Site.Name, name, StringComparison.CurrentCultureIgnoreCase)) { _site.SelectedIndex = i; return; } } }
    /// <summary>
    /// Compares item text with the MISSING suffix removed, ignoring case, and selects the first
    /// match; if none matches, the selection is unchanged.
    /// </summary>
    private static void SelectComboText(ComboBox box, string text) { for (var i = 0; i < box.Items.Count; i++) if (string.Equals((box.Items[i]?.ToString() ?? string.Empty).Replace("  [MISSING]", string.Empty), text, StringComparison.CurrentCultureIgnoreCase)) { box.SelectedIndex = i; return; } }
    /// <summary>
    /// Every exception is caught, so a failing preview or apply shows its message and sets the
    /// status rather than closing the dialog.
    /// </summary>
    private void Do(Action action) { try { action(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Safe Restructuring", MessageBoxButtons.OK, MessageBoxIcon.Error); _status.Text = "Operation not applied."; } }
    /// <summary>
    /// Places a label at a fixed 190-pixel width and moves the given control to x = 200 inside an
    /// 880-pixel panel, so the inputs line up in one column.
    /// </summary>
    private static Panel Row(string label, Control control) { var panel = new Panel { Width = 880, Height = 34, Margin = new Padding(0, 1, 0, 1) }; panel.Controls.Add(new Label { Text = label, Left = 0, Top = 6, Width = 190 }); control.Left = 200; control.Top = 2; panel.Controls.Add(control); return panel; }
    /// <summary>
    /// Static because it is called from field initializers. A fixed-width font with wrapping off
    /// keeps the preview's bullet lines and indented paths lined up.
    /// </summary>
    private static RichTextBox BuildPreview() { var box = new RichTextBox { ReadOnly = true, BackColor = SystemColors.Window, Font = new Font("Consolas", 9F), WordWrap = false, DetectUrls = false }; return box; }
    /// <summary>
    /// The ComboBox shows each item through ToString, so only the Site name is displayed, while the
    /// wrapper keeps the whole Site for building the plan.
    /// </summary>
    private sealed record SiteListItem(CollectionStructureSite Site) { public override string ToString() => Site.Name; }
}
