/*
 * Lets the user edit one field station at a time and keeps the other lists in step with those
 * edits. Values move from the selected station into the editor controls, and user edits are
 * written back to the station. After changes, the default-station label and the specimen station
 * combo are rebuilt. While LoadStationDetails fills the controls it raises _advancedLoading, so
 * the change handler and SaveStationFields do nothing during that time. Linking a station to a
 * measured section needs both Stratigraphic Column Builder access and CanModifyCollectionData. The
 * section picker works on a copy of the site's sections, and the chosen ids are then resolved
 * against the real sections.
 */
using CalteMex.Entities;
using CalteMex.Licensing;
using CalteMex.Stratigraphy;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CalteMex.FieldSessions;

public sealed partial class FieldCollectingSessionManagerForm : Form
{
    /// <summary>
    /// Does nothing without both a session and a selected station. Otherwise it records the
    /// station's id as the session default, marks the session dirty and rebuilds both the label and
    /// the specimen station combo.
    /// </summary>
    private void SetDefaultStation() { if (_current == null || CurrentStation == null) { return; } _current.DefaultStationId = CurrentStation.Id; MarkDirty(); RefreshDefaultStationLabel(); RefreshSpecimenStations(); }
    /// <summary>
    /// Shows "None" when there is no session or when no station passes IsDefaultStation.
    /// </summary>
    private void RefreshDefaultStationLabel() { string name = _current?.Stations.FirstOrDefault(IsDefaultStation)?.DisplayName ?? "None"; _defaultStationLabel.Text = "   Default: " + name; }
    /// <summary>
    /// Saves the old flag and restores it in finally rather than resetting it to false, so a load
    /// nested inside another load does not lift the outer suppression. With no selection, every
    /// station control is disabled and cleared and the link buttons are turned off. Otherwise
    /// everything is enabled first, then the link buttons and position box are narrowed by rights.
    /// The position is written in invariant "0.###" form, for example 1.23456 becomes "1.235".
    /// Choose is enabled only when the site has at least one section. Position is read-only when
    /// linked to a horizon.
    /// </summary>
    private void LoadStationDetails() { bool previous = _advancedLoading; _advancedLoading = true; try { FieldStationDefinition selected = CurrentStation; bool enabled = selected != null; foreach (Control control in EnumerateStationControls()) { control.Enabled = enabled; } if (selected == null) { foreach (Control control in EnumerateStationControls()) { if (control is TextBox || control is ComboBox) { control.Text = string.Empty; } } _stationMeasuredStratigraphy.Text = "Not linked to a measured section"; _stationPositionInBed.ReadOnly = false; _stationChooseMeasuredPosition.Enabled = false; _stationClearMeasuredPosition.Enabled = false; return; } _stationCode.Text = selected.Code; _stationName.Text = selected.Name ?? string.Empty; _stationLatitude.Text = selected.Latitude ?? string.Empty; _stationLongitude.Text = selected.Longitude ?? string.Empty; _stationDatum.Text = selected.Datum ?? "WGS84"; _stationPrecision.Text = selected.PrecisionM ?? string.Empty; _stationElevation.Text = selected.ElevationM ?? string.Empty; SetComboBoxText(_stationGroup, selected.Group); SetComboBoxText(_stationFormation, selected.Formation); SetComboBoxText(_stationMember, selected.Member); SetComboBoxText(_stationBed, selected.Bed); SetComboBoxText(_stationEnvironment, selected.DepositionalEnvironment); SetComboBoxText(_stationLithology, selected.Lithology); SetComboBoxText(_stationLithologyCertainty, selected.LithologyCertainty); SetComboBoxText(_stationPeriod, selected.Period); SetComboBoxText(_stationEpoch, selected.Epoch); SetComboBoxText(_stationStage, selected.Stage); SetComboBoxText(_stationRegionalStage, selected.RegionalStage); SetComboBoxText(_stationAgeCertainty, selected.StratigraphicAgeCertainty); _stationStratPosition.Text = selected.StratigraphicPosition ?? string.Empty; _stationMeasuredStratigraphy.Text = FieldSessionStratigraphicLinkService.GetDisplayPath(selected); _stationPositionInBed.Text = selected.PositionAboveBedBaseM?.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty; bool canManage = FeatureManager.GetAccess(CalteMexFeature.StratigraphicColumnBuilder) == FeatureAccess.Allowed && FeatureManager.CanModifyCollectionData; _stationClearMeasuredPosition.Enabled = canManage && selected.HasMeasuredStratigraphicLink; _stationChooseMeasuredPosition.Enabled = canManage && LoadSiteRecord()?.GeologyAndContext?.StratigraphicSections?.Sections?.Count > 0; _stationPositionInBed.ReadOnly = !canManage || !string.IsNullOrWhiteSpace(selected.StratigraphicHorizonId); _stationCollectionContext.Text = selected.CollectionContext ?? string.Empty; _stationExposureType.Text = selected.ExposureType ?? string.Empty; _stationNotes.Text = selected.Notes ?? string.Empty; } finally { _advancedLoading = previous; } }
    /// <summary>
    /// Lists the controls that LoadStationDetails enables, disables and clears. The two buttons are
    /// never cleared, since only TextBox and ComboBox text is reset. A new station editor control
    /// must be added here to follow the selection state.
    /// </summary>
    private System.Collections.Generic.IEnumerable<Control> EnumerateStationControls() { yield return _stationCode; yield return _stationName; yield return _stationLatitude; yield return _stationLongitude; yield return _stationDatum; yield return _stationPrecision; yield return _stationElevation; yield return _stationGroup; yield return _stationFormation; yield return _stationMember; yield return _stationBed; yield return _stationEnvironment; yield return _stationLithology; yield return _stationLithologyCertainty; yield return _stationPeriod; yield return _stationEpoch; yield return _stationStage; yield return _stationRegionalStage; yield return _stationAgeCertainty; yield return _stationStratPosition; yield return _stationChooseMeasuredPosition; yield return _stationClearMeasuredPosition; yield return _stationPositionInBed; yield return _stationCollectionContext; yield return _stationExposureType; yield return _stationNotes; }
    /// <summary>
    /// Turns null into an empty string, so a combo never keeps the previous station's text.
    /// </summary>
    private static void SetComboBoxText(ComboBox combo, string text) { combo.Text = text ?? string.Empty; }
    /// <summary>
    /// Skips events raised while either loading flag is set or while nothing is selected. Otherwise
    /// it writes all fields back, then rebuilds the specimen combo and default label from the
    /// updated record.
    /// </summary>
    private void OnStationFieldChanged() { if (_loading || _advancedLoading || _current == null || CurrentStation == null) { return; } SaveStationFields(); MarkDirty(); RefreshSpecimenStations(); RefreshDefaultStationLabel(); }
    /// <summary>
    /// A blank code box keeps the existing code, so this path never clears a station's code. Datum
    /// falls back to "WGS84" when the box is empty, matching what LoadStationDetails shows for a
    /// null datum. The station list is repainted so its rows reflect the new values.
    /// </summary>
    private void SaveStationFields() { FieldStationDefinition selected = CurrentStation; if (_advancedLoading || selected == null) { return; } selected.Code = string.IsNullOrWhiteSpace(_stationCode.Text) ? selected.Code : _stationCode.Text.Trim(); selected.Name = TrimOrNull(_stationName.Text); selected.Latitude = TrimOrNull(_stationLatitude.Text); selected.Longitude = TrimOrNull(_stationLongitude.Text); selected.Datum = TrimOrNull(_stationDatum.Text) ?? "WGS84"; selected.PrecisionM = TrimOrNull(_stationPrecision.Text); selected.ElevationM = TrimOrNull(_stationElevation.Text); selected.Group = TrimOrNull(_stationGroup.Text); selected.Formation = TrimOrNull(_stationFormation.Text); selected.Member = TrimOrNull(_stationMember.Text); selected.Bed = TrimOrNull(_stationBed.Text); selected.DepositionalEnvironment = TrimOrNull(_stationEnvironment.Text); selected.Lithology = TrimOrNull(_stationLithology.Text); selected.LithologyCertainty = TrimOrNull(_stationLithologyCertainty.Text); selected.Period = TrimOrNull(_stationPeriod.Text); selected.Epoch = TrimOrNull(_stationEpoch.Text); selected.Stage = TrimOrNull(_stationStage.Text); selected.RegionalStage = TrimOrNull(_stationRegionalStage.Text); selected.StratigraphicAgeCertainty = TrimOrNull(_stationAgeCertainty.Text); selected.StratigraphicPosition = TrimOrNull(_stationStratPosition.Text); selected.PositionAboveBedBaseM = ParseNullableDecimal(_stationPositionInBed.Text); selected.CollectionContext = TrimOrNull(_stationCollectionContext.Text); selected.ExposureType = TrimOrNull(_stationExposureType.Text); selected.Notes = TrimOrNull(_stationNotes.Text); _stationList.Refresh(); }
    /// <summary>
    /// Copies every descriptive and measured-link field but gives the copy a fresh 32-hex-digit id.
    /// The code is copied unchanged.
    /// </summary>
    private static FieldStationDefinition CloneStation(FieldStationDefinition selected) { return new FieldStationDefinition { Id = Guid.NewGuid().ToString("N"), Code = selected.Code, Name = selected.Name, Latitude = selected.Latitude, Longitude = selected.Longitude, Datum = selected.Datum, PrecisionM = selected.PrecisionM, ElevationM = selected.ElevationM, Group = selected.Group, Formation = selected.Formation, Member = selected.Member, Bed = selected.Bed, DepositionalEnvironment = selected.DepositionalEnvironment, Lithology = selected.Lithology, LithologyCertainty = selected.LithologyCertainty, Period = selected.Period, Epoch = selected.Epoch, Stage = selected.Stage, RegionalStage = selected.RegionalStage, StratigraphicAgeCertainty = selected.StratigraphicAgeCertainty, StratigraphicPosition = selected.StratigraphicPosition, StratigraphicSectionId = selected.StratigraphicSectionId, StratigraphicFormationId = selected.StratigraphicFormationId, StratigraphicMemberId = selected.StratigraphicMemberId, StratigraphicBedId = selected.StratigraphicBedId, StratigraphicHorizonId = selected.StratigraphicHorizonId, StratigraphicSectionName = selected.StratigraphicSectionName, StratigraphicHorizonName = selected.StratigraphicHorizonName, PositionAboveBedBaseM = selected.PositionAboveBedBaseM, CollectionContext = selected.CollectionContext, ExposureType = selected.ExposureType, Notes = selected.Notes }; }
    private void AssignMeasuredPosition()
    {
        // Needs a session and a selected station.
        if (_current == null || CurrentStation == null) { return; }
        // Without builder access or modify rights, the user is told and no link is changed.
        if (FeatureManager.GetAccess(CalteMexFeature.StratigraphicColumnBuilder) != FeatureAccess.Allowed || !FeatureManager.CanModifyCollectionData)
        {
            MessageBox.Show(this,
                "Assigning a Field Station to a measured stratigraphic section is available in CalteMex PRO. Existing links remain visible and are preserved.",
                "Stratigraphic Column Builder — PRO", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Writes pending edits first, because LoadStationDetails at the end reloads every control
        // from the station.
        SaveStationFields();
        // The site record, its geology block or its sections may each be absent. Any of these
        // counts as having no sections.
        StratigraphicSectionCollection sections = LoadSiteRecord()?.GeologyAndContext?.StratigraphicSections;
        if (sections?.Sections == null || sections.Sections.Count == 0)
        {
            MessageBox.Show(this, "The selected Site does not contain a measured stratigraphic section yet. Create one with Stratigraphic Column Builder first.",
                "Measured stratigraphic position", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using FieldStationStratigraphicPickerForm picker = new(StratigraphicSectionService.Clone(sections), CurrentStation);
        // Gives up when the dialog is cancelled or when no section or bed was chosen. A horizon is
        // optional.
        if (picker.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(picker.SelectedSectionId) || string.IsNullOrWhiteSpace(picker.SelectedBedId)) { return; }
        // Resolves the chosen ids against the site's own sections, not the copy shown in the
        // picker.
        if (!FieldSessionStratigraphicLinkService.ApplySelection(CurrentStation, sections, picker.SelectedSectionId, picker.SelectedBedId, picker.SelectedHorizonId))
        {
            MessageBox.Show(this, "The selected bed or horizon could not be resolved.", "Measured stratigraphic position", MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
        }
        // Once a horizon is linked, the position above bed base can no longer be typed.
        _stationPositionInBed.ReadOnly = !string.IsNullOrWhiteSpace(CurrentStation.StratigraphicHorizonId);
        // Marks dirty, reloads the editor and refreshes the rest of the form so the new link path
        // appears everywhere.
        MarkDirty(); LoadStationDetails(); RefreshAll();
    }
    private void ClearMeasuredPosition()
    {
        // Only acts when the station actually has a measured link.
        if (_current == null || CurrentStation == null || !CurrentStation.HasMeasuredStratigraphicLink) { return; }
        // Unlike assigning, a lack of rights here returns silently.
        if (FeatureManager.GetAccess(CalteMexFeature.StratigraphicColumnBuilder) != FeatureAccess.Allowed || !FeatureManager.CanModifyCollectionData) { return; }
        // The default button is No, so pressing Enter keeps the link.
        if (MessageBox.Show(this, "Remove the station's precise measured-section link?\n\nIts ordinary Formation, Member, Bed, lithology and notes will be kept.", "Clear measured stratigraphic position", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) { return; }
        // After the link is cleared, the position box becomes editable again.
        FieldSessionStratigraphicLinkService.ClearMeasuredLink(CurrentStation); _stationPositionInBed.ReadOnly = false; MarkDirty(); LoadStationDetails(); RefreshAll();
    }
    private static decimal? ParseNullableDecimal(string? value)
    {
        // Blank or null input gives null rather than zero.
        if (string.IsNullOrWhiteSpace(value)) { return null; }
        string clean = value.Trim();
        // Tries the current culture first, then invariant. For example, under a culture with a
        // comma decimal, "12,5" parses at the first step. "12.5" fails there because Float does
        // not allow group separators, so it parses as 12.5 at the invariant step. Text failing
        // both gives null.
        return decimal.TryParse(clean, NumberStyles.Float, CultureInfo.CurrentCulture, out decimal parsed)
            ? parsed
            : decimal.TryParse(clean, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : null;
    }
    private static string NextAvailableStationCode(IReadOnlyCollection<FieldStationDefinition> stations)
    {
        // Single letters come first, A through Z, and the first one not used as a code wins,
        // compared case-insensitively.
        for (char c = 'A'; c <= 'Z'; c++) { if (!stations.Any(item => string.Equals(item.Code, c.ToString(), StringComparison.OrdinalIgnoreCase))) { return c.ToString(); } }
        // Once all 26 letters are taken, it counts up from 1. For example, if ST01 is used and
        // ST02 is free, the result is "ST02".
        int number = 1; while (stations.Any(item => string.Equals(item.Code, "ST" + number.ToString("00"), StringComparison.OrdinalIgnoreCase))) { number++; }
        return "ST" + number.ToString("00", CultureInfo.InvariantCulture);
    }
    private void RefreshSpecimenStations()
    {
        // Remembers the selection by id, since the items are rebuilt as new objects.
        string selectedId = (_selectedSpecimenStation.SelectedItem as StationChoice)?.Id;
        _selectedSpecimenStation.BeginUpdate(); _selectedSpecimenStation.Items.Clear();
        // Lists stations sorted by display name without regard to case.
        if (_current != null) { foreach (FieldStationDefinition station in _current.Stations.OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)) { _selectedSpecimenStation.Items.Add(new StationChoice(station.Id, station.DisplayName)); } }
        // Reselects the remembered station. If it no longer exists, nothing is selected.
        _selectedSpecimenStation.EndUpdate(); SelectStationById(_selectedSpecimenStation, selectedId);
    }
    /// <summary>
    /// Clears the selection first, so an empty or unmatched id leaves the combo with no selection.
    /// Ids are compared case-insensitively.
    /// </summary>
    private void SelectStationById(ComboBox combo, string id) { combo.SelectedIndex = -1; if (string.IsNullOrWhiteSpace(id)) { return; } for (int i = 0; i < combo.Items.Count; i++) { if (combo.Items[i] is StationChoice item && string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase)) { combo.SelectedIndex = i; return; } } }
    /// <summary>
    /// Gives an empty string when there is no session or no matching station.
    /// </summary>
    private string GetStationCodeById(string id) { return _current?.Stations.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase))?.Code ?? string.Empty; }
    private string GetStationLabelById(string id) { FieldStationDefinition station = _current?.Stations.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase)); return station != null ? "Station " + station.DisplayName : string.Empty; }
    /// <summary>
    /// Always reloads the specimen details. The record is opened only when following is checked, a
    /// link is selected and its file exists. Any exception from the open callback is caught and
    /// discarded.
    /// </summary>
    private void OpenFollowedRecord() { LoadSpecimenDetails(); if (_followSelectedSpecimen.Checked) { FieldSessionSpecimenLink link = SelectedSpecimenLink; if (link != null && File.Exists(link.RecordPath)) { try { _openRecord(link.RecordPath); } catch { } } } }
}
