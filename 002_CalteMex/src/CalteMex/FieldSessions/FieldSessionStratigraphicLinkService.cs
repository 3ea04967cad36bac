/*
 * Links a field station to one bed, and optionally one horizon, of a site's measured sections, and
 * lets the user pick that bed or horizon from a tree dialog. The dialog returns only the chosen
 * section, bed and horizon ids. ApplySelection then resolves those ids through TryResolveContext
 * before it writes anything to the station. GetDisplayPath and CreateSpecimenPosition read back
 * what ApplySelection stored, and ClearMeasuredLink removes the ids while leaving the named
 * formation, member and bed in place.
 */
using CalteMex.Entities;

namespace CalteMex.FieldSessions;

/// <summary>
/// Links a field station to a bed (and optionally a horizon) of the site's measured stratigraphic
/// sections, resolves that link again, and turns it into a specimen's stratigraphic position.
/// </summary>
public static class FieldSessionStratigraphicLinkService
{
    /// <summary>
    /// Builds a breadcrumb from the names stored on the station, not from the section collection,
    /// so it reflects the last ApplySelection even if the section has since been renamed.
    /// </summary>
    public static string GetDisplayPath(FieldStationDefinition station)
    {
        if (station is null || !station.HasMeasuredStratigraphicLink) return "Not linked to a measured section";
        // Blank parts are skipped. For example, section "S1", formation "Fm", a blank member, bed
        // "B2" and no horizon give "S1 › Fm › B2".
        var parts = new[] { station.StratigraphicSectionName, station.Formation, station.Member, station.Bed, station.StratigraphicHorizonName }
            .Where(part => !string.IsNullOrWhiteSpace(part));
        return string.Join(" › ", parts);
    }

    /// <summary>
    /// Finds the section, formation, member, bed and horizon the station's ids name. False when
    /// the section or bed no longer exists, or a named horizon is gone.
    /// </summary>
    public static bool TryResolveContext(
        StratigraphicSectionCollection? sections,
        FieldStationDefinition station,
        out StratigraphicSectionDefinition? section,
        out StratigraphicFormationDefinition? formation,
        out StratigraphicMemberDefinition? member,
        out StratigraphicBedDefinition? bed,
        out StratigraphicHorizonDefinition? horizon)
    {
        // Every out value is reset first, so a false result never leaves stale objects in the
        // caller's variables.
        section = null; formation = null; member = null; bed = null; horizon = null;
        if (sections?.Sections is null || station is null || string.IsNullOrWhiteSpace(station.StratigraphicSectionId)) return false;
        // Section ids are compared ignoring case. A blank id never matches, because Same rejects a
        // blank first argument.
        section = sections.Sections.FirstOrDefault(s => Same(s.Id, station.StratigraphicSectionId));
        if (section is null) return false;
        // Only the bed id is matched here, and the search spans every formation and member of the
        // section. The stored formation and member ids play no part, so the formation and member
        // that contain the matching bed become the resolved ones.
        foreach (var f in section.Formations)
        foreach (var m in f.Members)
        foreach (var b in m.Beds)
        {
            if (!Same(b.Id, station.StratigraphicBedId)) continue;
            formation = f; member = m; bed = b;
            // A horizon is looked up only inside the matched bed. A horizon id that belongs to
            // another bed therefore resolves to null.
            horizon = string.IsNullOrWhiteSpace(station.StratigraphicHorizonId) ? null : b.Horizons.FirstOrDefault(h => Same(h.Id, station.StratigraphicHorizonId));
            // The bed is found at this point, so the result depends only on the horizon. It
            // succeeds when no horizon was asked for, or when the asked-for horizon exists in the
            // bed.
            return horizon is not null || string.IsNullOrWhiteSpace(station.StratigraphicHorizonId);
        }

        return false;
    }

    /// <summary>
    /// Links the station to the chosen bed and horizon and copies their names into the station's
    /// formation, member and bed. False, with the station unchanged, when the choice does not resolve.
    /// </summary>
    public static bool ApplySelection(FieldStationDefinition station, StratigraphicSectionCollection sections, string sectionId, string bedId, string? horizonId)
    {
        // Resolution runs against a throwaway station, so a failed choice never touches the real
        // station.
        var probe = new FieldStationDefinition { StratigraphicSectionId = sectionId, StratigraphicBedId = bedId, StratigraphicHorizonId = horizonId };
        if (!TryResolveContext(sections, probe, out var section, out var formation, out var member, out var bed, out var horizon)) return false;
        // Ids are copied from the resolved records rather than from the arguments. Because
        // matching ignores case, this stores the catalog's own spelling of each id.
        station.StratigraphicSectionId = section!.Id;
        station.StratigraphicSectionName = section.Name;
        station.StratigraphicFormationId = formation!.Id;
        station.StratigraphicMemberId = member!.Id;
        station.StratigraphicBedId = bed!.Id;
        station.StratigraphicHorizonId = horizon?.Id;
        station.StratigraphicHorizonName = horizon?.Name;
        station.Formation = formation.Name;
        station.Member = member.Name;
        station.Bed = bed.Name;
        // A bed without a lithology keeps the station's existing lithology. Likewise, a horizon
        // without a position keeps the station's existing position above the bed base.
        if (!string.IsNullOrWhiteSpace(bed.Lithology)) station.Lithology = bed.Lithology;
        // A horizon fixes the position within the bed.
        if (horizon?.PositionAboveBedBaseM is { } position) station.PositionAboveBedBaseM = position;
        return true;
    }

    /// <summary>Removes the measured-section ids; formation, member, bed, lithology and notes stay.</summary>
    public static void ClearMeasuredLink(FieldStationDefinition station)
    {
        // Only the id and section or horizon name fields are nulled. Formation, Member and Bed
        // keep the names ApplySelection copied in, so the text still describes the position after
        // the link is gone.
        station.StratigraphicSectionId = null;
        station.StratigraphicSectionName = null;
        station.StratigraphicFormationId = null;
        station.StratigraphicMemberId = null;
        station.StratigraphicBedId = null;
        station.StratigraphicHorizonId = null;
        station.StratigraphicHorizonName = null;
    }

    /// <summary>The specimen's position in the site's measured section, or null for an unlinked station.</summary>
    public static StratigraphicSpecimenPosition? CreateSpecimenPosition(FieldCollectingSessionDefinition session, FieldStationDefinition station)
    {
        // Site values come from the session. A null session or an unparsable unique id yields a
        // null SiteRecordId, and only the file name of SiteRecordPath is kept. Missing station ids
        // become empty strings, except the optional horizon id.
        if (station is null || !station.HasMeasuredStratigraphicLink) return null;
        return new StratigraphicSpecimenPosition
        {
            SiteRecordId = Guid.TryParse(session?.SiteRecordUniqueId, out var siteId) ? siteId : null,
            SiteRelativePath = session?.SiteRecordPath is { } path ? Path.GetFileName(path) : null,
            SectionId = station.StratigraphicSectionId ?? string.Empty,
            FormationId = station.StratigraphicFormationId ?? string.Empty,
            MemberId = station.StratigraphicMemberId ?? string.Empty,
            BedId = station.StratigraphicBedId ?? string.Empty,
            HorizonId = station.StratigraphicHorizonId,
            PositionAboveBedBaseM = station.PositionAboveBedBaseM
        };
    }

    /// <summary>
    /// Returns true only when a is not blank and equals b ignoring case. Two blank ids are
    /// therefore never "the same".
    /// </summary>
    private static bool Same(string? a, string? b) => !string.IsNullOrWhiteSpace(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Picks a bed, and optionally a horizon, of the site's measured sections for a station.</summary>
public sealed class FieldStationStratigraphicPickerForm : Form
{
    /// <summary>
    /// With HideSelection off, the chosen node stays highlighted while focus is on the buttons.
    /// </summary>
    private readonly TreeView _tree = new() { Dock = DockStyle.Fill, HideSelection = false };

    /// <summary>
    /// These are set only when Select is clicked on a bed or horizon node. After Cancel they stay
    /// null.
    /// </summary>
    public string? SelectedSectionId { get; private set; }
    public string? SelectedBedId { get; private set; }
    public string? SelectedHorizonId { get; private set; }

    public FieldStationStratigraphicPickerForm(StratigraphicSectionCollection sections, FieldStationDefinition station)
    {
        Text = "Measured stratigraphic position — " + station?.DisplayName;
        StartPosition = FormStartPosition.CenterParent; Size = new Size(520, 560); MinimizeBox = false; ShowInTaskbar = false;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var ok = new Button { Text = "Select", Width = 90, Enabled = false };
        var cancel = new Button { Text = "Cancel", Width = 90, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
        // Docking is laid out in reverse z-order. Bringing the tree to the front makes it dock
        // last, so it fills whatever space the bottom button panel leaves.
        Controls.Add(_tree); Controls.Add(buttons); _tree.BringToFront();
        AcceptButton = ok; CancelButton = cancel;

        TreeNode? preselect = null;
        // A null collection yields an empty tree, and Select then stays disabled.
        foreach (var section in sections?.Sections ?? new List<StratigraphicSectionDefinition>())
        {
            var sectionNode = _tree.Nodes.Add(section.Name);
            foreach (var formation in section.Formations)
            {
                var formationNode = sectionNode.Nodes.Add(formation.Name);
                foreach (var member in formation.Members)
                {
                    var memberNode = formationNode.Nodes.Add(member.Name);
                    foreach (var bed in member.Beds)
                    {
                        // A bed label appends its thickness when known. For example, a thickness
                        // of 2.5 gives "Bed A  (2.5 m)".
                        var bedNode = memberNode.Nodes.Add(bed.Name + (bed.ThicknessM is { } t ? $"  ({t:0.##} m)" : string.Empty));
                        // Only bed and horizon nodes carry a tuple Tag. Section, formation and
                        // member nodes have no Tag, which is what keeps Select disabled for them.
                        bedNode.Tag = (section.Id, bed.Id, (string?)null);
                        // Matching ignores case, and a later match overwrites an earlier one. A
                        // horizon node is visited after its bed, so a matching horizon wins over
                        // the bed.
                        if (string.Equals(bed.Id, station?.StratigraphicBedId, StringComparison.OrdinalIgnoreCase)) preselect = bedNode;
                        foreach (var horizon in bed.Horizons)
                        {
                            var horizonNode = bedNode.Nodes.Add(horizon.Name + (horizon.PositionAboveBedBaseM is { } p ? $"  (+{p:0.##} m)" : string.Empty));
                            horizonNode.Tag = (section.Id, bed.Id, (string?)horizon.Id);
                            if (string.Equals(horizon.Id, station?.StratigraphicHorizonId, StringComparison.OrdinalIgnoreCase)) preselect = horizonNode;
                        }
                    }
                }
            }
        }

        _tree.ExpandAll();
        // The handler is attached before the preselection is applied, so selecting the station's
        // current node also enables Select.
        _tree.AfterSelect += (_, _) => ok.Enabled = _tree.SelectedNode?.Tag is ValueTuple<string, string, string?>;
        if (preselect is not null) _tree.SelectedNode = preselect;
        ok.Click += (_, _) =>
        {
            // The Tag is checked again because pressing Enter through AcceptButton can reach this
            // handler independently of the enabled state shown.
            if (_tree.SelectedNode?.Tag is not ValueTuple<string, string, string?> choice) return;
            (SelectedSectionId, SelectedBedId, SelectedHorizonId) = choice;
            DialogResult = DialogResult.OK;
            Close();
        };
    }
}
