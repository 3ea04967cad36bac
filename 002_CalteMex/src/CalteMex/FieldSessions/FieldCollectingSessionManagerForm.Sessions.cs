/*
 * Binds one field collecting session to the detail controls and writes edits back to it.
 * LoadSession sets _current and fills the controls while _loading is true, so the change handlers
 * do not write half-loaded values back. After that, OnDetailsChanged copies every control into
 * _current through CommitDetailsToSession and marks the form dirty. The session and specimen
 * actions commit pending edits first, then change _data.Sessions or _current.Specimens, mark the
 * form dirty and refresh the gallery, checklist and summaries. SaveSessions writes all of _data to
 * _sessionsPath and clears the dirty state.
 */
using System.Globalization;
using CalteMex.Entities;
using CalteMex.Help.WinForms;
using CalteMex.UI;
using RecordIdentity = CalteMex.Entities.RecordIdentity;

namespace CalteMex.FieldSessions;

public sealed partial class FieldCollectingSessionManagerForm : Form
{
    /// <summary>
    /// _current is set before any control changes, and _loading stays true for the whole try block.
    /// This makes OnDetailsChanged and CommitDetailsToSession return at once during the load. The
    /// finally block resets _loading even if a control assignment throws. For a null session, the
    /// early return inside try still runs the finally block but skips RefreshAll.
    /// </summary>
    private void LoadSession(FieldCollectingSessionDefinition? session)
    {
        _current = session;
        _loading = true;
        try
        {
            // With no session the tabs are disabled, so the controls that ClearDetails leaves
            // alone (status, site and dates) cannot be edited.
            bool atLeastOneSession = session != null;
            _tabs.Enabled = atLeastOneSession;
            if (session == null)
            {
                ClearDetails();
                return;
            }

            _name.Text = session.Name;
            // NormalizeStatus may return a value that is not in the list, which leaves no
            // selection; the first status is then used instead.
            _status.SelectedItem = NormalizeStatus(session.Status);
            if (_status.SelectedIndex < 0)
                _status.SelectedIndex = 0;
            SelectSite(session.SiteRecordPath, session.SiteDisplayName, session.SiteRecordUniqueId);
            _startDate.Value = ClampToPickerRange(session.StartDate);
            // An end date earlier than the start date is replaced by the start date, so the
            // pickers never show a reversed range. For example, start on day 10 and end on day 8
            // loads day 10 into both pickers.
            _endDate.Value = ClampToPickerRange(session.EndDate < session.StartDate ? session.StartDate : session.EndDate);
            _collector.Text = session.Collector ?? string.Empty;
            _method.Text = session.CollectionMethod ?? string.Empty;
            _legalStatus.Text = session.LegalStatus ?? string.Empty;
            _participants.Text = session.Participants ?? string.Empty;
            // WeatherCondition is preferred over the older Weather value; CommitDetailsToSession
            // writes the same text to both.
            _weather.Text = session.WeatherCondition ?? session.Weather ?? string.Empty;
            _latitude.Text = session.Latitude ?? string.Empty;
            _longitude.Text = session.Longitude ?? string.Empty;
            // A blank datum shows WGS84, the same default that CommitDetailsToSession writes back.
            _datum.Text = string.IsNullOrWhiteSpace(session.Datum) ? "WGS84" : session.Datum;
            _precision.Text = session.PrecisionM ?? string.Empty;
            _fieldNotes.Text = session.FieldNotes ?? string.Empty;
            // Any remaining form fields are loaded here, still under the _loading guard.
            LoadSessionIntoForm(session);
        }
        finally
        {
            _loading = false;
        }

        // Runs after _loading is cleared, so any refresh-driven events behave as normal user
        // edits.
        RefreshAll();
    }

    /// <summary>
    /// Empties the text details and the specimen views for the no-session state. The summary then
    /// shows either the empty-list prompt or the session count.
    /// </summary>
    private void ClearDetails()
    {
        _name.Clear();
        _collector.Text = string.Empty;
        _method.Text = string.Empty;
        _legalStatus.Text = string.Empty;
        _participants.Clear();
        _weather.Text = string.Empty;
        _latitude.Clear();
        _longitude.Clear();
        _datum.Text = "WGS84";
        _precision.Clear();
        _fieldNotes.Clear();
        ResetForm();
        _specimenGallery.Items.Clear();
        _galleryImages.Images.Clear();
        _checklist.Rows.Clear();
        _summary.Text = _data.Sessions.Count == 0
            ? "No field sessions yet. Create one to capture shared field context."
            : $"{_data.Sessions.Count} session(s)";
    }

    /// <summary>
    /// A default DateTime is treated as unset and becomes today. Other values lose their time part
    /// and are clamped to the DateTimePicker bounds, because assigning a Value outside those bounds
    /// throws.
    /// </summary>
    private static DateTime ClampToPickerRange(DateTime value)
    {
        DateTime date = value == default ? DateTime.Today : value.Date;
        if (date < DateTimePicker.MinimumDateTime)
            return DateTimePicker.MinimumDateTime;
        if (date > DateTimePicker.MaximumDateTime)
            return DateTimePicker.MaximumDateTime;
        return date;
    }

    /// <summary>
    /// Matches the site list in order: a blank path clears the selection, then a case-insensitive
    /// full-path match is tried, then a unique id match. If neither matches, a placeholder marked "
    /// (missing)" is inserted. The placeholder keeps the saved site link instead of silently
    /// dropping it on the next commit.
    /// </summary>
    private void SelectSite(string? path, string? display, string? uniqueId)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            _site.SelectedIndex = -1;
            return;
        }

        string fullPath;
        // GetFullPath throws on malformed paths; the raw string is then used for matching and for
        // the placeholder.
        try { fullPath = Path.GetFullPath(path); }
        catch { fullPath = path; }

        for (int i = 0; i < _site.Items.Count; i++)
        {
            if (_site.Items[i] is SiteItem c && string.Equals(c.Path, fullPath, StringComparison.OrdinalIgnoreCase))
            {
                _site.SelectedIndex = i;
                return;
            }
        }

        if (!string.IsNullOrWhiteSpace(uniqueId))
        {
            for (int i = 0; i < _site.Items.Count; i++)
            {
                if (_site.Items[i] is SiteItem c
                    && string.Equals(c.UniqueId, uniqueId, StringComparison.OrdinalIgnoreCase))
                {
                    _site.SelectedIndex = i;
                    return;
                }
            }
        }

        // The placeholder keeps the full path and id, so reloading the same session finds it in
        // the first loop rather than inserting a second copy.
        var missing = new SiteItem
        {
            Path = fullPath,
            Display = string.IsNullOrWhiteSpace(display)
                ? Path.GetFileNameWithoutExtension(fullPath) + " (missing)"
                : display + " (missing)",
            UniqueId = uniqueId
        };
        // Inserted at the top and selected, so the unresolved site is visible to the user.
        _site.Items.Insert(0, missing);
        _site.SelectedIndex = 0;
    }

    /// <summary>
    /// Ignores control events raised during LoadSession or when no session is loaded.
    /// </summary>
    private void OnDetailsChanged()
    {
        if (_loading || _current == null)
            return;
        CommitDetailsToSession();
        MarkDirty();
        UpdateSummary();
    }

    /// <summary>
    /// Overwrites every session field from the controls. Blank text becomes null through
    /// TrimOrNull. A blank name falls back to "Field session" and a missing status falls back to
    /// "Planned". ModifiedUtc is stamped on every call, including calls made by other actions when
    /// nothing was edited.
    /// </summary>
    private void CommitDetailsToSession()
    {
        if (_current == null || _loading)
            return;
        _current.Name = string.IsNullOrWhiteSpace(_name.Text) ? "Field session" : _name.Text.Trim();
        _current.Status = _status.SelectedItem?.ToString() ?? "Planned";
        if (_site.SelectedItem is SiteItem choice)
        {
            _current.SiteRecordPath = choice.Path;
            // Removes the marker that SelectSite adds, so the stored display name stays clean.
            _current.SiteDisplayName = choice.Display.Replace(" (missing)", string.Empty, StringComparison.Ordinal);
            _current.SiteRecordUniqueId = choice.UniqueId;
        }
        else
        {
            _current.SiteRecordPath = null;
            _current.SiteDisplayName = null;
            _current.SiteRecordUniqueId = null;
        }
        // Dates are stored without a time part. The end date is clamped to the start date as
        // LoadSession does, so an invalid range is never persisted.
        _current.StartDate = _startDate.Value.Date;
        _current.EndDate = _endDate.Value.Date < _current.StartDate ? _current.StartDate : _endDate.Value.Date;
        _current.Collector = TrimOrNull(_collector.Text);
        _current.CollectionMethod = TrimOrNull(_method.Text);
        _current.LegalStatus = TrimOrNull(_legalStatus.Text);
        _current.Participants = TrimOrNull(_participants.Text);
        // The raw participant text and the parsed name list are both stored from the same text.
        _current.ParticipantNames = ParseParticipantNames(_participants.Text);
        _current.Weather = TrimOrNull(_weather.Text);
        _current.WeatherCondition = TrimOrNull(_weather.Text);
        _current.Latitude = TrimOrNull(_latitude.Text);
        _current.Longitude = TrimOrNull(_longitude.Text);
        _current.Datum = TrimOrNull(_datum.Text) ?? "WGS84";
        _current.PrecisionM = TrimOrNull(_precision.Text);
        _current.FieldNotes = TrimOrNull(_fieldNotes.Text);
        // Fields not covered above are copied here before the modification time is stamped.
        SaveFormToSession(_current);
        _current.ModifiedUtc = DateTime.UtcNow;
        // The list item caches its text, so it is refreshed to show a renamed session at once.
        if (_sessionList.SelectedItem is SessionListItem item)
            item.RefreshDisplay();
        _sessionList.Refresh();
    }

    /// <summary>
    /// Commits the current session first so its edits are kept before RefreshSessionList selects
    /// the new one. The default name appends today's date in invariant yyyy-MM-dd form, so it does
    /// not vary with the user's culture.
    /// </summary>
    private void CreateSession()
    {
        CommitDetailsToSession();
        var session = new FieldCollectingSessionDefinition
        {
            Name = "Field session — " + DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            StartDate = DateTime.Today,
            EndDate = DateTime.Today,
            Status = "Planned",
            Datum = "WGS84"
        };
        // The new session is added to the shared list and then selected by its Id.
        _data.Sessions.Add(session);
        MarkDirty();
        RefreshSessionList(session.Id);
    }

    /// <summary>
    /// Commits pending edits, then builds a copy with a fresh 32-hex-digit Id ("N" format), a "
    /// (copy)" name suffix, Planned status and today's dates. The site and field context are copied
    /// from the current session. CopySessionDefinition then copies whatever else it handles from
    /// the source.
    /// </summary>
    private void DuplicateSession()
    {
        if (_current == null)
            return;
        CommitDetailsToSession();
        var copy = new FieldCollectingSessionDefinition
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = _current.Name + " (copy)",
            Status = "Planned",
            SiteRecordPath = _current.SiteRecordPath,
            SiteDisplayName = _current.SiteDisplayName,
            SiteRecordUniqueId = _current.SiteRecordUniqueId,
            StartDate = DateTime.Today,
            EndDate = DateTime.Today,
            Collector = _current.Collector,
            CollectionMethod = _current.CollectionMethod,
            LegalStatus = _current.LegalStatus,
            Participants = _current.Participants,
            Weather = _current.Weather,
            Latitude = _current.Latitude,
            Longitude = _current.Longitude,
            Datum = _current.Datum,
            PrecisionM = _current.PrecisionM,
            FieldNotes = _current.FieldNotes
        };
        CopySessionDefinition(_current, copy);
        _data.Sessions.Add(copy);
        MarkDirty();
        RefreshSessionList(copy.Id);
    }

    /// <summary>
    /// The confirmation defaults to No (Button2). Each specimen link is detached from its record
    /// file before the session is removed.
    /// </summary>
    private void DeleteSession()
    {
        if (_current == null)
            return;
        if (MessageBox.Show(this,
            $"Delete field session '{_current.Name}'?\n\nSpecimen records will not be deleted. Their optional session link will be removed where possible.",
            "Delete field session", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        // Iterates a snapshot, so the loop is unaffected if detaching changes the Specimens list.
        foreach (FieldSessionSpecimenLink specimen in _current.Specimens.ToArray())
        {
            // Detach failures are swallowed so one unreadable record does not block the delete;
            // the warning text says "where possible" for this reason.
            try { _detachExisting(specimen.RecordPath, _current.Id); }
            catch { }
        }
        string deletedId = _current.Id;
        // RemoveAll removes every session sharing the Id, not just the first match.
        _data.Sessions.RemoveAll(s => s.Id == deletedId);
        // Cleared before the refresh, so the list refresh selects the first remaining session, or
        // none when the list is now empty.
        _current = null;
        MarkDirty();
        // Cleared because record files may have changed during the detach step.
        InvalidateEntryLookup();
        RefreshSessionList(_data.Sessions.FirstOrDefault()?.Id);
    }

    /// <summary>
    /// Commits edits first, and syncs the site visit only for an auto-sync session whose status is
    /// Completed (case-insensitive). Any exception, from the sync or the store, is shown to the
    /// user. Because _dirty is cleared only after Save succeeds, a failed save leaves the unsaved
    /// marker in place.
    /// </summary>
    private void SaveSessions(bool showConfirmation)
    {
        try
        {
            CommitDetailsToSession();
            if (_current != null
                && _current.AutoSyncSiteVisit
                && string.Equals(_current.Status, "Completed", StringComparison.OrdinalIgnoreCase))
            {
                SyncSiteVisit(_current, true);
            }
            FieldCollectingSessionsStore.Save(_data, _sessionsPath);
            _dirty = false;
            UpdateSummary();
            if (showConfirmation)
            {
                MessageBox.Show(this, "Field collecting sessions were saved.", "Field sessions", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Save field sessions", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Appends " *" to the title only once, however many edits follow.
    /// </summary>
    private void MarkDirty()
    {
        _dirty = true;
        if (!Text.EndsWith(" *", StringComparison.Ordinal))
            Text += " *";
    }

    /// <summary>
    /// Counts specimen links across all sessions, not just the current one. When nothing is unsaved
    /// the title is reset, which also removes the " *" marker added by MarkDirty.
    /// </summary>
    private void UpdateSummary()
    {
        int specimenCount = _data.Sessions.Sum(s => s.Specimens.Count);
        _summary.Text = $"{_data.Sessions.Count} session(s) • {specimenCount} specimen link(s)" + (_dirty ? " • Unsaved changes" : string.Empty);
        if (!_dirty)
            Text = "Field Collecting Session Manager";
    }

    /// <summary>
    /// Rebuilds every view that depends on _current; called after loads and after specimen changes.
    /// </summary>
    private void RefreshAll()
    {
        UpdateSummary();
        RefreshSpecimenGallery();
        RefreshSiteSummary();
        RefreshMediaList();
        RefreshChecklist();
        UpdateCompletionSummary();
    }

    /// <summary>
    /// Rebuilds the gallery between BeginUpdate and EndUpdate. The finally block ends the update
    /// even on an early return or exception.
    /// </summary>
    private void RefreshSpecimenGallery()
    {
        _specimenGallery.BeginUpdate();
        try
        {
            // Items and images are cleared together and every link adds exactly one image, so each
            // item's image index equals the image count just before its image was added. Clearing
            // the items also loses the selection, so the detail editor is reset as well.
            _specimenGallery.Items.Clear();
            _galleryImages.Images.Clear();
            _fieldNumber.Clear();
            _selectedSpecimenStation.SelectedIndex = -1;
            _bagNumber.Clear();
            _lotNumber.Clear();
            _specimenNote.Clear();
            _specimenDetailsTitle.Text = "No specimen selected";
            if (_current == null)
            {
                _sessionMetrics.Text = string.Empty;
                return;
            }
            var map = GetEntryLookup();
            int available = 0;
            int imaged = 0;
            // Links are sorted by inventory number, then by field number, both case-insensitive in
            // the current culture.
            foreach (FieldSessionSpecimenLink link in _current.Specimens.OrderBy(l => l.InventoryNumber, StringComparer.CurrentCultureIgnoreCase).ThenBy(l => l.FieldNumber, StringComparer.CurrentCultureIgnoreCase))
            {
                RecordEntry? entry = FindRecordForLink(link, map);
                // available counts links whose record was found in the lookup; imaged counts those
                // whose resolved image file exists on disk.
                if (entry != null)
                    available++;
                string? imagePath = entry == null ? null : ResolveImagePath(entry);
                if (!string.IsNullOrWhiteSpace(imagePath) && File.Exists(imagePath))
                    imaged++;
                int imageIndex = _galleryImages.Images.Count;
                // An image is added even when imagePath is null, which keeps the image indexes
                // aligned with the items.
                _galleryImages.Images.Add(LoadSpecimenImage(imagePath));

                // The title uses the link's inventory number first, then the record's, then the
                // file name. For example, a link with no inventory number pointing at a file named
                // "A12.xml" whose record also lacks one is titled "A12".
                string title = FirstNonEmpty(new[] { link.InventoryNumber, entry?.Record.RecordIdentity?.InventoryNumber, Path.GetFileNameWithoutExtension(link.RecordPath) }) ?? "Specimen";
                string status = entry == null ? "Missing record" : DescribeTaxon(entry.Record);
                string number = string.IsNullOrWhiteSpace(link.FieldNumber) ? string.Empty : "Field " + link.FieldNumber;
                string station = GetStationLabelById(link.StationId);
                // Blank lines are dropped, so a link with no field number or station shows only
                // its title and status.
                var item = new ListViewItem(string.Join(Environment.NewLine, new[] { title, status, number, station }.Where(s => !string.IsNullOrWhiteSpace(s))), imageIndex)
                {
                    Tag = link,
                    ToolTipText = ToolTipTextFormatter.Wrap(string.Join(Environment.NewLine, new[] { title, status, number, link.FieldNote, link.RecordPath }.Where(s => !string.IsNullOrWhiteSpace(s))), 72)
                };
                _specimenGallery.Items.Add(item);
            }
            _sessionMetrics.Text = $"   {_current.Specimens.Count} specimen(s) • {available} record(s) available • {imaged} imaged";
        }
        finally
        {
            _specimenGallery.EndUpdate();
        }
    }

    /// <summary>
    /// One grid row per link, sorted by inventory number only. The first check column needs both a
    /// lookup entry and an existing record file. The second needs an existing image. Each row's Tag
    /// holds its link for handlers that act on rows.
    /// </summary>
    private void RefreshChecklist()
    {
        _checklist.Rows.Clear();
        if (_current == null)
            return;
        var map = GetEntryLookup();
        foreach (FieldSessionSpecimenLink link in _current.Specimens.OrderBy(l => l.InventoryNumber, StringComparer.CurrentCultureIgnoreCase))
        {
            RecordEntry? entry = FindRecordForLink(link, map);
            string? imagePath = entry == null ? null : ResolveImagePath(entry);
            int row = _checklist.Rows.Add(
                entry != null && File.Exists(link.RecordPath),
                !string.IsNullOrWhiteSpace(imagePath) && File.Exists(imagePath),
                FirstNonEmpty(new[] { link.InventoryNumber, entry?.Record.RecordIdentity?.InventoryNumber, Path.GetFileNameWithoutExtension(link.RecordPath) }),
                link.FieldNumber,
                GetStationCodeById(link.StationId),
                entry == null ? "Missing record" : DescribeTaxon(entry.Record),
                link.FieldNote);
            _checklist.Rows[row].Tag = link;
        }
    }

    /// <summary>
    /// Fills the specimen editor from the single selected link. It uses FindEntryByPath rather than
    /// the cached lookup only to build the title, with the same fallback chain as the gallery.
    /// </summary>
    private void LoadSpecimenDetails()
    {
        FieldSessionSpecimenLink? link = SelectedSpecimenLink;
        if (link == null)
        {
            _specimenDetailsTitle.Text = "No specimen selected";
            _fieldNumber.Clear();
            _selectedSpecimenStation.SelectedIndex = -1;
            _bagNumber.Clear();
            _lotNumber.Clear();
            _specimenNote.Clear();
            return;
        }
        RecordEntry? entry = FindEntryByPath(link.RecordPath);
        _specimenDetailsTitle.Text = FirstNonEmpty(new[] { link.InventoryNumber, entry?.Record.RecordIdentity?.InventoryNumber, Path.GetFileNameWithoutExtension(link.RecordPath) }) ?? "Specimen";
        _fieldNumber.Text = link.FieldNumber ?? string.Empty;
        SelectStationById(_selectedSpecimenStation, link.StationId);
        _bagNumber.Text = link.BagNumber ?? string.Empty;
        _lotNumber.Text = link.LotNumber ?? string.Empty;
        _specimenNote.Text = link.FieldNote ?? string.Empty;
    }

    /// <summary>
    /// Returns null unless exactly one gallery item is selected, so multi-selection disables
    /// editing.
    /// </summary>
    private FieldSessionSpecimenLink? SelectedSpecimenLink =>
        _specimenGallery.SelectedItems.Count == 1
            ? _specimenGallery.SelectedItems[0].Tag as FieldSessionSpecimenLink
            : null;

    /// <summary>
    /// Writes the editor values into the link first, then pushes them into the record file if it
    /// exists. A failure there is shown as a warning, but the session-side change is still kept,
    /// marked dirty and refreshed.
    /// </summary>
    private void SaveSpecimenDetails()
    {
        if (_current == null || SelectedSpecimenLink is not FieldSessionSpecimenLink link)
            return;
        link.FieldNumber = TrimOrNull(_fieldNumber.Text);
        // Clears the station when nothing, or something other than a StationChoice, is selected.
        link.StationId = (_selectedSpecimenStation.SelectedItem as StationChoice)?.Id;
        link.BagNumber = TrimOrNull(_bagNumber.Text);
        link.LotNumber = TrimOrNull(_lotNumber.Text);
        link.FieldNote = TrimOrNull(_specimenNote.Text);
        try
        {
            if (File.Exists(link.RecordPath))
                _attachExisting(link.RecordPath, _current, link);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Update specimen session link", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        _current.ModifiedUtc = DateTime.UtcNow;
        MarkDirty();
        RefreshAll();
    }

    /// <summary>
    /// Commits edits, then requires the session's site record to exist as a file; otherwise it
    /// switches to the first tab where the site is chosen. Each request is created independently,
    /// so one failure does not stop the rest.
    /// </summary>
    private void CreateSpecimens()
    {
        if (_current == null)
            return;
        CommitDetailsToSession();
        if (string.IsNullOrWhiteSpace(_current.SiteRecordPath) || !File.Exists(_current.SiteRecordPath))
        {
            MessageBox.Show(this, "Select an available site before creating specimens from this field session.", "Create field specimens", MessageBoxButtons.OK, MessageBoxIcon.Information);
            _tabs.SelectedIndex = 0;
            return;
        }

        IReadOnlyList<FieldSpecimenCreationRequest>? requests = BuildCreationRequests();
        if (requests == null || requests.Count == 0)
            return;
        if (!ConfirmCreation(requests))
            return;

        var created = new List<string>();
        var failures = new List<string>();
        foreach (FieldSpecimenCreationRequest request in requests)
        {
            try
            {
                // The new record's unique id is read back from the written file rather than taken
                // from the request.
                string path = _createSpecimen(_current, request);
                _current.Specimens.Add(new FieldSessionSpecimenLink
                {
                    RecordPath = path,
                    InventoryNumber = request.InventoryNumber,
                    RecordUniqueId = ReadUniqueIdFromFile(path),
                    FieldNumber = request.FieldNumber,
                    FieldNote = request.Note,
                    StationId = request.StationId,
                    BagNumber = request.BagNumber,
                    LotNumber = request.LotNumber,
                    LinkedUtc = DateTime.UtcNow
                });
                created.Add(path);
            }
            catch (Exception ex)
            {
                failures.Add(request.InventoryNumber + ": " + ex.Message);
            }
        }
        // Saves immediately, without confirmation, only when at least one record was created. The
        // created files already reference the session, so this keeps the session store consistent
        // with them.
        if (created.Count > 0)
        {
            _current.ModifiedUtc = DateTime.UtcNow;
            MarkDirty();
            SaveSessions(false);
            InvalidateEntryLookup();
            RefreshAll();
        }
        string summary = $"Created {created.Count} specimen(s).";
        if (failures.Count > 0)
            summary += Environment.NewLine + Environment.NewLine + "Not created:" + Environment.NewLine + string.Join(Environment.NewLine, failures.Take(12));
        MessageBox.Show(this, summary, "Create field specimens", MessageBoxButtons.OK, failures.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Thin wrapper that returns whatever RequestSpecimens produces; null or empty makes
    /// CreateSpecimens stop quietly.
    /// </summary>
    private IReadOnlyList<FieldSpecimenCreationRequest>? BuildCreationRequests()
    {
        return RequestSpecimens();
    }

    /// <summary>
    /// Lets the user pick existing records and links the chosen ones. A record already in this
    /// session is skipped silently. A record linked to a different session is counted, not linked,
    /// and reported in one summary message.
    /// </summary>
    private void LinkExistingSpecimens()
    {
        if (_current == null)
            return;
        var existingRecords = GetEntryLookup().Values.ToArray();
        IReadOnlyList<RecordEntry>? chosen = ChooseExistingRecords(existingRecords);
        if (chosen == null || chosen.Count == 0)
            return;
        var linked = new HashSet<string>(_current.Specimens.Select(s => s.RecordPath), StringComparer.OrdinalIgnoreCase);
        int added = 0;
        int skipped = 0;
        foreach (RecordEntry entry in chosen)
        {
            string path = Path.GetFullPath(entry.FilePath);
            // HashSet.Add returns false for a path already present, which also drops duplicates
            // within the chosen list.
            if (!linked.Add(NormalizePath(path)))
                continue;
            string? existingSessionId = entry.Record.FieldCollectingSession?.SessionId;
            if (!string.IsNullOrWhiteSpace(existingSessionId)
                && !string.Equals(existingSessionId, _current.Id, StringComparison.OrdinalIgnoreCase))
            {
                skipped++;
                // Removed again so the set reflects only records that will actually be linked.
                linked.Remove(NormalizePath(path));
                continue;
            }
            try
            {
                var link = new FieldSessionSpecimenLink
                {
                    RecordPath = path,
                    InventoryNumber = entry.Record.RecordIdentity?.InventoryNumber,
                    RecordUniqueId = entry.Record.RecordIdentity?.UniqueId?.ToString("D"),
                    StationId = _current.DefaultStationId,
                    LinkedUtc = DateTime.UtcNow
                };
                // The record file is updated before the link is added, so a failed attach leaves
                // no session-side link behind.
                _attachExisting(path, _current, link);
                _current.Specimens.Add(link);
                added++;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Link existing specimen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        // As in CreateSpecimens, a successful link is saved at once because record files were
        // already changed.
        if (added > 0)
        {
            _current.ModifiedUtc = DateTime.UtcNow;
            MarkDirty();
            SaveSessions(false);
            InvalidateEntryLookup();
            RefreshAll();
        }
        if (skipped > 0)
        {
            MessageBox.Show(this,
                $"{skipped} specimen(s) were not added because they are already linked to another field collecting session. Remove that association first if the specimen must be reassigned.",
                "Field session association", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Builds and shows a modal picker over the given records. Returns the checked entries, or null
    /// when the dialog is cancelled.
    /// </summary>
    private IReadOnlyList<RecordEntry>? ChooseExistingRecords(IReadOnlyList<RecordEntry> existing)
    {
        var search = new TextBox { Dock = DockStyle.Top, PlaceholderText = "Search inventory, taxon or file...", Margin = new Padding(8) };
        var list = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            CheckBoxes = true,
            FullRowSelect = true,
            HideSelection = false
        };
        list.Columns.Add("Inventory", 150);
        list.Columns.Add("Taxon", 300);
        list.Columns.Add("File", 430);
        // Rebuilds the list on each search change, matching the term against inventory number,
        // taxon text or file path, sorted by taxon then inventory. Items are recreated each time,
        // so checks on items hidden by a later search are discarded.
        void Fill(object? s, EventArgs e)
        {
            string term = search.Text.Trim();
            list.BeginUpdate();
            try
            {
                list.Items.Clear();
                var rows = existing.Where(r =>
                    string.IsNullOrWhiteSpace(term)
                    || Contains(r.Record.RecordIdentity?.InventoryNumber, term)
                    || Contains(DescribeTaxon(r.Record), term)
                    || Contains(r.FilePath, term));
                foreach (RecordEntry entry in rows.OrderBy(r => DescribeTaxon(r.Record), StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(r => r.Record.RecordIdentity?.InventoryNumber, StringComparer.CurrentCultureIgnoreCase))
                {
                    var item = new ListViewItem(FirstNonEmpty(new[] { entry.Record.RecordIdentity?.InventoryNumber, Path.GetFileNameWithoutExtension(entry.FilePath) }) ?? string.Empty);
                    item.SubItems.Add(DescribeTaxon(entry.Record));
                    item.SubItems.Add(entry.FilePath);
                    item.Tag = entry;
                    item.ToolTipText = CalteMex.UI.ToolTipTextFormatter.Wrap(entry.FilePath + Environment.NewLine + DescribeTaxon(entry.Record));
                    list.Items.Add(item);
                }
            }
            finally { list.EndUpdate(); }
        }
        search.TextChanged += Fill;
        // Fills the list once before the dialog opens, showing every record.
        Fill(null!, EventArgs.Empty);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var add = new Button { Text = "Add checked", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        buttons.Controls.Add(add);
        buttons.Controls.Add(cancel);
        using var picker = new Form
        {
            Text = "Add existing specimens to field session",
            StartPosition = FormStartPosition.CenterParent,
            MinimumSize = new Size(800, 600),
            Size = new Size(1000, 720)
        };
        HtmlHelpService.SetContext(picker, HelpContextIds.FieldCollectingSpecimensTab);
        // The Fill-docked list is added first because WinForms docks the last-added controls
        // first. This lets the search box and button bar claim their edges before the list takes
        // the remaining space.
        picker.Controls.Add(list);
        picker.Controls.Add(search);
        picker.Controls.Add(buttons);
        // Enter triggers Add checked and Escape triggers Cancel, through the buttons' DialogResult
        // values.
        picker.AcceptButton = add;
        picker.CancelButton = cancel;
        if (picker.ShowDialog(this) != DialogResult.OK)
            return null;
        // Read inside the using scope, before the picker and its list are disposed.
        return list.Items.Cast<ListViewItem>().Where(i => i.Checked && i.Tag is RecordEntry).Select(i => (RecordEntry)i.Tag!).ToArray();
    }
}
