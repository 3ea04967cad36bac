/*
 * Fills empty parts of a specimen's JSON record from a field collecting session and its station,
 * manages the media files copied for a session, writes a matching visit into the Site record, and
 * summarises how far the session's specimens are ready for cataloguing. ApplyFieldSessionData
 * routes every write through fill-only helpers that leave existing meaningful values alone, so
 * applying it again does not overwrite curated data, and it reports whether anything changed. The
 * media methods change _current.Media and then call MarkDirty and RefreshMediaList, so the list
 * always shows the in-memory state. SyncSiteVisit finds its visit by a session marker in the entry
 * text, so running it again updates that one visit rather than adding another.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using System.Text.Json;
using CalteMex.Help.WinForms;
using CalteMex.Entities;
using CalteMex.Storage;

namespace CalteMex.FieldSessions;

public sealed partial class FieldCollectingSessionManagerForm : Form
{
    /// <summary>
    /// Returns true when at least one value was written. The field_collecting_session block is
    /// filled on every call, and the three flags only gate provenance, GPS and stratigraphy. The
    /// "provenance" object is created even when neither copyProvenance nor copyGps is set, and
    /// creating it does not count as a change.
    /// </summary>
    private static bool ApplyFieldSessionData(
        JsonObject record,
        FieldCollectingSessionDefinition session,
        FieldStationDefinition? station,
        FieldSessionSpecimenLink link,
        bool copyProvenance,
        bool copyGps,
        bool copyStratigraphy)
    {
        // Each setter is combined with |=, which always evaluates its right side, so every setter
        // runs and one true result keeps the total true.
        var changed = false;
        var fieldContext = GetOrCreateObject(record, "field_collecting_session");
        changed |= SetTrimmedText(fieldContext, "session_id", session.Id);
        changed |= SetTrimmedText(fieldContext, "session_name", session.Name);
        changed |= SetTrimmedText(fieldContext, "field_number", link.FieldNumber);
        changed |= SetTrimmedText(fieldContext, "station_id", link.StationId);
        changed |= SetTrimmedText(fieldContext, "station_code", station?.Code);
        changed |= SetTrimmedText(fieldContext, "stratigraphic_section_id", station?.StratigraphicSectionId);
        changed |= SetTrimmedText(fieldContext, "stratigraphic_formation_id", station?.StratigraphicFormationId);
        changed |= SetTrimmedText(fieldContext, "stratigraphic_member_id", station?.StratigraphicMemberId);
        changed |= SetTrimmedText(fieldContext, "stratigraphic_bed_id", station?.StratigraphicBedId);
        changed |= SetTrimmedText(fieldContext, "stratigraphic_horizon_id", station?.StratigraphicHorizonId);
        // The position is stored as a JSON number, not text, so it needs this check instead of
        // SetTrimmedText. An existing 0 prints as "0", counts as meaningful and is kept.
        if (station?.PositionAboveBedBaseM is decimal aboveBedBase && !HasMeaningfulValue(fieldContext["position_above_bed_base_m"]))
        {
            fieldContext["position_above_bed_base_m"] = aboveBedBase;
            changed = true;
        }
        changed |= SetTrimmedText(fieldContext, "bag_number", link.BagNumber);
        changed |= SetTrimmedText(fieldContext, "lot_number", link.LotNumber);

        var provenance = GetOrCreateObject(record, "provenance");
        if (copyProvenance)
        {
            var acquisition = GetOrCreateObject(provenance, "acquisition_details");
            changed |= SetLabelNode(acquisition, "collector", session.Collector);
            changed |= SetLabelNode(acquisition, "method", session.CollectionMethod);
            changed |= SetLabelNode(acquisition, "legal_status", session.LegalStatus);
            // StartDate is always formatted in invariant yyyy-MM-dd form, so the written date does
            // not depend on the user's locale. It is still only written when the acquisition date
            // is empty.
            changed |= SetTrimmedText(acquisition, "date", session.StartDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        if (copyGps)
        {
            // Elevation is parsed with the invariant culture and NumberStyles.Float, which has no
            // thousands separator. "1.2e3" becomes 1200, while "12,5" fails to parse and nothing
            // is written.
            if (station is not null &&
                !string.IsNullOrWhiteSpace(station.ElevationM) &&
                !HasMeaningfulValue(provenance["elevation_m"]) &&
                double.TryParse(station.ElevationM, NumberStyles.Float, CultureInfo.InvariantCulture, out var elevation))
            {
                provenance["elevation_m"] = elevation;
                changed = true;
            }

            // Station values are listed before session values, so a station's coordinates are
            // offered ahead of the session's.
            var latitude = FirstNonEmpty(new[] { station?.Latitude, session.Latitude });
            var longitude = FirstNonEmpty(new[] { station?.Longitude, session.Longitude });
            // The gps_coordinates object is created only when a latitude or longitude has text,
            // which keeps records without coordinates free of an empty object.
            if (!string.IsNullOrWhiteSpace(latitude) || !string.IsNullOrWhiteSpace(longitude))
            {
                var gps = GetOrCreateObject(provenance, "gps_coordinates");
                changed |= SetTrimmedText(gps, "latitude", latitude);
                changed |= SetTrimmedText(gps, "longitude", longitude);
                // "WGS84" is the last candidate in the list, after the station and session datums.
                changed |= SetTrimmedText(gps, "datum", FirstNonEmpty(new[] { station?.Datum, session.Datum, "WGS84" }));
                changed |= SetTrimmedText(gps, "precision_m", FirstNonEmpty(new[] { station?.PrecisionM, session.PrecisionM }));
            }
        }

        if (copyStratigraphy && station is not null)
        {
            var geology = GetOrCreateObject(record, "geology_and_context");
            var position = FieldSessionStratigraphicLinkService.CreateSpecimenPosition(session, station);
            // This test uses is null, not HasMeaningfulValue. An existing but empty object
            // therefore blocks the write, while a missing key or a JSON null allows it.
            if (position is not null && geology["stratigraphic_position"] is null)
            {
                geology["stratigraphic_position"] = JsonSerializer.SerializeToNode(position);
                changed = true;
            }

            var rock = GetOrCreateObject(geology, "lithostratigraphy");
            changed |= SetLabelNode(rock, "group", station.Group);
            changed |= SetLabelNode(rock, "formation", station.Formation);
            changed |= SetLabelNode(rock, "member", station.Member);
            changed |= SetLabelNode(rock, "bed", station.Bed);
            changed |= SetLabelNode(rock, "depositional_environment", station.DepositionalEnvironment);
            if (!string.IsNullOrWhiteSpace(station.StratigraphicPosition))
            {
                // AppendNote skips text that is already present, so applying the same station
                // again does not repeat this sentence in the note.
                changed |= AppendNote(rock, "note", "Field station stratigraphic position: " + station.StratigraphicPosition + ".");
            }
            var age = GetOrCreateObject(geology, "observed_lithology");
            changed |= SetLabelNode(age, "lithology", station.Lithology);
            changed |= SetLabelNode(age, "certainty", station.LithologyCertainty);
            var geologicTime = GetOrCreateObject(geology, "geological_age");
            changed |= SetLabelNode(geologicTime, "period", station.Period);
            changed |= SetLabelNode(geologicTime, "epoch", station.Epoch);
            changed |= SetLabelNode(geologicTime, "stage", station.Stage);
            changed |= SetLabelNode(geologicTime, "regional_stage", station.RegionalStage);
            changed |= SetLabelNode(geologicTime, "stratigraphic_age_certainty", station.StratigraphicAgeCertainty);
        }

        return changed;
    }

    /// <summary>
    /// If the key holds something other than an object, such as a string or an array, it is
    /// replaced by a new empty object and the old value is lost. Callers can rely on always getting
    /// back an object that is attached to root.
    /// </summary>
    private static JsonObject GetOrCreateObject(JsonObject root, string name)
    {
        if (root[name] is JsonObject existing)
        {
            return existing;
        }
        var created = new JsonObject();
        root[name] = created;
        return created;
    }

    /// <summary>
    /// Writes only into an empty slot and returns true only when it writes. An existing "  " or
    /// "null" counts as empty and is replaced, while an existing "ABC" is kept.
    /// </summary>
    private static bool SetTrimmedText(JsonObject root, string name, string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || HasMeaningfulValue(root[name]))
        {
            return false;
        }
        root[name] = value.Trim();
        return true;
    }

    /// <summary>
    /// Stores the label as an {Id: null, Label} object. A slot that is an object without a
    /// non-blank Label also counts as empty, so {"Id": 5} is replaced.
    /// </summary>
    private static bool SetLabelNode(JsonObject root, string name, string? label)
    {
        if (string.IsNullOrWhiteSpace(label) || HasMeaningfulValue(root[name]))
        {
            return false;
        }
        root[name] = new JsonObject { ["Id"] = null, ["Label"] = label.Trim() };
        return true;
    }

    /// <summary>
    /// Objects count as meaningful only through a non-blank "Label" or "label" property. Any other
    /// node is judged by its ToString text, so the string "null" in any case counts as empty, while
    /// 0, false and "[]" all count as meaningful.
    /// </summary>
    private static bool HasMeaningfulValue(JsonNode? node)
    {
        if (node is null)
        {
            return false;
        }
        if (node is JsonObject value)
        {
            var label = value["Label"] ?? value["label"];
            return label is not null && !string.IsNullOrWhiteSpace(label.ToString());
        }
        var text = node.ToString();
        return !string.IsNullOrWhiteSpace(text) && !string.Equals(text, "null", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The check for an existing note ignores case. An existing note "Old." becomes "Old. "
    /// followed by the new text. A non-string node is converted through ToString before the text is
    /// appended.
    /// </summary>
    private static bool AppendNote(JsonObject root, string name, string text)
    {
        var current = root[name]?.ToString() ?? string.Empty;
        if (current.Contains(text, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        root[name] = string.IsNullOrWhiteSpace(current) ? text : current.Trim() + " " + text;
        return true;
    }

    /// <summary>
    /// Copies the chosen files into a Media/&lt;session id&gt; folder next to the sessions file and
    /// records each copy as a media item. mediaType "Photo" selects the image filter and photo
    /// metadata, and any other value is handled as a document. Each failed file is reported and the
    /// loop moves on, and MarkDirty runs even if every copy failed.
    /// </summary>
    private void AddMediaFiles(string mediaType)
    {
        if (_current is null)
        {
            return;
        }
        using var dialog = new OpenFileDialog
        {
            Title = mediaType == "Photo" ? "Add field photographs" : "Add field documents",
            Filter = mediaType == "Photo"
                ? "Images|*.jpg;*.jpeg;*.png;*.tif;*.tiff;*.bmp;*.webp|All files|*.*"
                : "Documents|*.pdf;*.doc;*.docx;*.txt;*.csv;*.xlsx;*.xls;*.pptx|All files|*.*",
            Multiselect = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        var folder = Path.Combine(Path.GetDirectoryName(_sessionsPath)!, "Media", _current.Id);
        Directory.CreateDirectory(folder);
        // The currently selected station is preferred. Without one, the session default station is
        // used, and if that is blank too the item gets Session scope.
        var mediaStationId = CurrentStation?.Id ?? _current.DefaultStationId;
        foreach (var source in dialog.FileNames)
        {
            try
            {
                // The name is checked before copying and the copy does not overwrite. If a file
                // with that name appears between the check and the copy, File.Copy throws and the
                // error goes to the per-file catch.
                var destination = GetUniqueFilePath(folder, Path.GetFileName(source));
                File.Copy(source, destination, overwrite: false);
                _current.Media.Add(new FieldSessionMediaItem
                {
                    Path = destination,
                    MediaType = mediaType,
                    Scope = string.IsNullOrWhiteSpace(mediaStationId) ? "Session" : "Station",
                    StationId = mediaStationId,
                    Caption = Path.GetFileNameWithoutExtension(source),
                    Photographer = mediaType == "Photo" ? _current.Collector : null,
                    CapturedDate = mediaType == "Photo" ? _current.StartDate : null
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Add field media", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        MarkDirty();
        RefreshMediaList();
    }

    /// <summary>
    /// Returns the plain name if it is free, otherwise tries numbered names. For example, if
    /// "a.jpg" exists it tries "a_2.jpg", then "a_3.jpg", and so on up to "a_9999.jpg". After that
    /// it adds a GUID suffix.
    /// </summary>
    private static string GetUniqueFilePath(string folder, string fileName)
    {
        var path = Path.Combine(folder, fileName);
        if (!File.Exists(path))
        {
            return path;
        }
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        for (var index = 2; index < 10000; index++)
        {
            path = Path.Combine(folder, $"{stem}_{index}{extension}");
            if (!File.Exists(path))
            {
                return path;
            }
        }
        return Path.Combine(folder, stem + "_" + Guid.NewGuid().ToString("N") + extension);
    }

    /// <summary>
    /// Returns null unless exactly one row is selected. Each row's Tag holds the media item object
    /// itself, so edits to it change the session data directly.
    /// </summary>
    private FieldSessionMediaItem? SelectedMedia =>
        _mediaList.SelectedItems.Count == 1 ? _mediaList.SelectedItems[0].Tag as FieldSessionMediaItem : null;

    /// <summary>
    /// Rebuilds the list from scratch, sorted by media type and then by path without regard to
    /// case. Items whose file is missing stay in the list but are shown in grey text.
    /// </summary>
    private void RefreshMediaList()
    {
        _mediaList.Items.Clear();
        if (_current is null)
        {
            _mediaSummary.Text = string.Empty;
            return;
        }

        foreach (var item in _current.Media
                     .OrderBy(item => item.MediaType)
                     .ThenBy(item => item.Path, StringComparer.CurrentCultureIgnoreCase))
        {
            var scope = item.Scope;
            if (string.Equals(scope, "Station", StringComparison.OrdinalIgnoreCase))
            {
                scope += ": " + GetStationCodeById(item.StationId);
            }
            var row = new ListViewItem(item.MediaType) { Tag = item };
            row.SubItems.Add(Path.GetFileName(item.Path));
            row.SubItems.Add(scope);
            row.SubItems.Add(item.Caption ?? string.Empty);
            row.SubItems.Add(item.CapturedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty);
            if (!File.Exists(item.Path))
            {
                row.ForeColor = SystemColors.GrayText;
            }
            _mediaList.Items.Add(row);
        }
        // Every item whose type is not "Photo" counts as a document. For example, five items with
        // three photos show "3 photo(s) • 2 document(s)".
        var photos = _current.Media.Count(item => string.Equals(item.MediaType, "Photo", StringComparison.OrdinalIgnoreCase));
        var documents = _current.Media.Count - photos;
        _mediaSummary.Text = $"   {photos} photo(s) • {documents} document(s)";
    }

    private void OpenSelectedMedia()
    {
        var item = SelectedMedia;
        if (item is null)
        {
            return;
        }
        if (!File.Exists(item.Path))
        {
            MessageBox.Show(this, "The linked file is not available:\n\n" + item.Path, "Field media", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try
        {
            // UseShellExecute opens the file with the program the operating system associates with
            // its type, rather than running the file itself.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(item.Path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Open field media", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void RemoveSelectedMedia()
    {
        if (_current is null || SelectedMedia is not { } item)
        {
            return;
        }
        // Yes deletes the copied file and removes the entry. No removes only the entry and keeps
        // the file. Cancel changes nothing.
        var answer = MessageBox.Show(this, "Remove this item from the field session?\n\nThe copied file can also be deleted from the collection's FieldSessions\\Media folder.", "Remove field media", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (answer == DialogResult.Cancel)
        {
            return;
        }
        if (answer == DialogResult.Yes)
        {
            try
            {
                // Only files inside the Media folder are deleted. The directory separator added to
                // the root stops a sibling folder such as "Media2" from matching.
                var mediaRoot = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(_sessionsPath)!, "Media"));
                var mediaPath = Path.GetFullPath(item.Path);
                if (mediaPath.StartsWith(mediaRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(mediaPath))
                {
                    File.Delete(mediaPath);
                }
            }
            catch
            {
            }
        }
        // The entry is removed even if deleting the file failed, because errors from the deletion
        // are discarded by the empty catch.
        _current.Media.Remove(item);
        MarkDirty();
        RefreshMediaList();
    }

    /// <summary>
    /// Shows a modal dialog for the selected item's caption, photographer and scope. Nothing
    /// changes unless the user presses OK, and then the item is updated in place.
    /// </summary>
    private void EditSelectedMedia()
    {
        if (_current is null || SelectedMedia is not { } item)
        {
            return;
        }
        using var form = new Form
        {
            Text = "Field media details",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedToolWindow,
            Size = new Size(560, 360)
        };
        HtmlHelpService.SetContext(form, HelpContextIds.FieldCollectingMediaTab);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 2, RowCount = 6 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var captionBox = new TextBox { Text = item.Caption ?? string.Empty, Dock = DockStyle.Fill };
        var photographerBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Text = item.Photographer ?? string.Empty, Dock = DockStyle.Fill };
        // Photographer suggestions come from the Site record's Collector and CatalogBy values.
        // Because the box is a DropDown, any other typed name is still accepted.
        foreach (var value in ReadRecordValues(LoadSiteRecord(), new[] { "Collector", "CatalogBy" }))
        {
            photographerBox.Items.Add(value);
        }
        var scopeBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        // Index 0 is always "Session", and each station follows as a StationChoice. This is why
        // any selection that is not a StationChoice is saved as Session scope.
        scopeBox.Items.Add("Session");
        foreach (var station in _current.Stations)
        {
            scopeBox.Items.Add(new StationChoice(station.Id, "Station: " + station.DisplayName));
        }
        if (string.Equals(item.Scope, "Station", StringComparison.OrdinalIgnoreCase))
        {
            SelectStationById(scopeBox, item.StationId);
        }
        else
        {
            scopeBox.SelectedIndex = 0;
        }
        layout.Controls.Add(new Label { Text = "Caption", AutoSize = true }, 0, 0);
        layout.Controls.Add(captionBox, 1, 0);
        layout.Controls.Add(new Label { Text = "Photographer", AutoSize = true }, 0, 1);
        layout.Controls.Add(photographerBox, 1, 1);
        layout.Controls.Add(new Label { Text = "Scope", AutoSize = true }, 0, 2);
        layout.Controls.Add(scopeBox, 1, 2);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        var save = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        buttons.Controls.Add(save);
        buttons.Controls.Add(cancel);
        layout.Controls.Add(buttons, 0, 5);
        layout.SetColumnSpan(buttons, 2);
        form.Controls.Add(layout);
        form.AcceptButton = save;
        form.CancelButton = cancel;
        if (form.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // TrimOrNull is applied to both text boxes before they are stored.
        item.Caption = TrimOrNull(captionBox.Text);
        item.Photographer = TrimOrNull(photographerBox.Text);
        // A station choice with a blank Id falls through to Session scope, and its StationId is
        // cleared.
        if (scopeBox.SelectedItem is StationChoice selectedScope && !string.IsNullOrWhiteSpace(selectedScope.Id))
        {
            item.Scope = "Station";
            item.StationId = selectedScope.Id;
        }
        else
        {
            item.Scope = "Session";
            item.StationId = null;
        }
        MarkDirty();
        RefreshMediaList();
    }

    /// <summary>
    /// Writes or updates the one visit in the Site record's site_visits that belongs to this
    /// session, then saves the file. Returns true only when the save succeeded. With silent set,
    /// all message boxes are suppressed but failures still return false.
    /// </summary>
    private bool SyncSiteVisit(FieldCollectingSessionDefinition session, bool silent)
    {
        if (string.IsNullOrWhiteSpace(session.SiteRecordPath) || !File.Exists(session.SiteRecordPath))
        {
            if (!silent)
            {
                MessageBox.Show(this, "The Site record is not available.", "Site Visit synchronization", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return false;
        }
        try
        {
            // A root that is not a JSON object throws, and the catch below turns this into a false
            // result.
            var root = System.Text.Json.Nodes.JsonNode.Parse(SharedJsonFileStore.ReadText(session.SiteRecordPath, false)) as System.Text.Json.Nodes.JsonObject
                ?? throw new InvalidOperationException("The Site JSON is invalid.");
            var visits = root["site_visits"] as System.Text.Json.Nodes.JsonArray;
            if (visits is null)
            {
                visits = new System.Text.Json.Nodes.JsonArray();
                root["site_visits"] = visits;
            }
            // The marker in the visit note identifies the visit that belongs to this session.
            // Matching ignores case.
            var marker = "[FieldSession:" + session.Id + "]";
            var visit = visits.OfType<System.Text.Json.Nodes.JsonObject>().FirstOrDefault(row => EntryText(row).Contains(marker, StringComparison.OrdinalIgnoreCase));
            if (visit is null)
            {
                visit = new System.Text.Json.Nodes.JsonObject();
                visits.Add(visit);
            }
            // Each sync overwrites these fields, unlike the fill-only record helpers, so they
            // always follow the current session.
            visit["VisitDate"] = session.StartDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            visit["VisitOutcome"] = session.Specimens.Count > 0 ? "Productive" : "No specimens recorded";
            visit["ReturnVisitNeeded"] = false;
            visit["NumberOfFossilsCollected"] = session.Specimens.Count;
            // The note is rebuilt on every sync, which replaces any text that had been added to
            // this visit's Note.
            var note = marker + " " + session.Name;
            // Only calendar dates are compared, so a session that ends later on its start day adds
            // no date range. A session ending two days after it starts appends "(start to end)".
            if (session.EndDate.Date > session.StartDate.Date)
            {
                note += $" ({session.StartDate:yyyy-MM-dd} to {session.EndDate:yyyy-MM-dd})";
            }
            if (session.ParticipantNames.Count > 0)
            {
                note += ". Participants: " + string.Join(", ", session.ParticipantNames);
            }
            visit["Note"] = note;
            JsonStore.SaveRawJson(session.SiteRecordPath, root!.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), "Synchronize field session with Site Visit history");
            // The sync time is recorded only after the save call returns without throwing.
            session.SiteVisitSyncedUtc = DateTime.UtcNow;
            // Tells the listener, if one is set, that the Site record file has changed.
            _recordChanged?.Invoke(session.SiteRecordPath);
            if (!silent)
            {
                MessageBox.Show(this, "The Site Visit history was updated from this field session.", "Site Visit synchronization", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return true;
        }
        catch (Exception ex)
        {
            if (!silent)
            {
                MessageBox.Show(this, ex.Message, "Site Visit synchronization", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return false;
        }
    }

    /// <summary>
    /// Counts how many specimen links lack a record, an image, a field number or a station, or are
    /// unidentified, and shows the totals in the summary line.
    /// </summary>
    private void UpdateCompletionSummary()
    {
        if (_current is null)
        {
            _completionSummary.Text = string.Empty;
            return;
        }
        var catalog = GetEntryLookup();
        var missingRecord = 0;
        var missingMedia = 0;
        var missingField = 0;
        var missingStation = 0;
        var unidentified = 0;
        foreach (var link in _current.Specimens)
        {
            var entry = FindRecordForLink(link, catalog);
            // A link whose record cannot be found, or whose file is missing, is counted only here.
            // The remaining checks are skipped for it.
            if (entry is null || !File.Exists(link.RecordPath))
            {
                missingRecord++;
                continue;
            }
            var imagePath = ResolveImagePath(entry);
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            {
                missingMedia++;
            }
            if (string.IsNullOrWhiteSpace(link.FieldNumber))
            {
                missingField++;
            }
            // A missing station counts only when the session defines at least one station.
            if (_current.Stations.Count > 0 && string.IsNullOrWhiteSpace(link.StationId))
            {
                missingStation++;
            }
            if (string.Equals(DescribeTaxon(entry.Record), "Unidentified", StringComparison.OrdinalIgnoreCase))
            {
                unidentified++;
            }
        }
        // "Ready" subtracts only the largest of the three blocking counts, not their combined
        // total, so missing images and unidentified taxa do not lower it. For example, 10
        // specimens with 2 missing records, 3 missing field numbers and 1 missing station give 10
        // − 3 = 7.
        var ready = _current.Specimens.Count - Math.Max(Math.Max(missingRecord, missingField), missingStation);
        _completionSummary.Text = $"   {_current.Specimens.Count} specimens • {ready} cataloguing-ready • {missingMedia} missing image • {unidentified} unidentified • {missingStation} without station";
    }
}
