/*
 * Event handlers and helpers for the field-session manager form, which connect toolbar, list and
 * grid events to session operations. They also match stored specimen links to loaded record
 * entries, build thumbnails, export a CSV inventory and guard closing when there are unsaved
 * changes. Record entries are found through a path lookup that is built once and cached. Any code
 * that changes which record files exist or where they are must call InvalidateEntryLookup before
 * RefreshAll, or the refresh will use the stale cache. Shared state includes the selected session,
 * the dirty flag and the loading flags that keep handlers from reacting to programmatic updates.
 */
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Text.Json;
using CalteMex;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Storage;
using App.Dialogs;
using DataQualityForms;
using CalteMex.Help.WinForms;

namespace CalteMex.FieldSessions;

public sealed partial class FieldCollectingSessionManagerForm : Form
{
    /// <summary>
    /// Allowed status values in their stored spelling. NormalizeStatus matches input against them
    /// without regard to case, so "completed" becomes "Completed", and anything unmatched,
    /// including null, becomes "Planned".
    /// </summary>
    private static readonly string[] StatusValues =
    [
        "Planned",
        "In progress",
        "Completed",
        "Archived"
    ];

    /// <summary>
    /// Pairs a station id with its display text; ToString returns the text so list controls show it
    /// while the id stays available.
    /// </summary>
    private sealed class StationChoice
    {
        public StationChoice(string id, string display)
        {
            Id = id;
            Display = display;
        }

        public string Id { get; }
        public string Display { get; }
        public override string ToString() => Display;
    }

    /// <summary>
    /// Wraps a station definition for a list control, which displays it by its DisplayName.
    /// </summary>
    private sealed class StationItem
    {
        public StationItem(FieldStationDefinition station)
        {
            Station = station;
        }

        public FieldStationDefinition Station { get; }
        public override string ToString() => Station.DisplayName;
    }

    /// <summary>
    /// A site option holding its record path, an optional unique id and the text shown in the site
    /// combo.
    /// </summary>
    private sealed class SiteItem
    {
        public string Path { get; init; } = string.Empty;
        public string? UniqueId { get; init; }
        public string Display { get; init; } = string.Empty;
        public override string ToString() => Display;
    }

    /// <summary>
    /// A list entry for a session whose text is cached, so RefreshDisplay must be called after the
    /// session's date, name or status changes or the list keeps showing the old text.
    /// </summary>
    private sealed class SessionListItem
    {
        public SessionListItem(FieldCollectingSessionDefinition session)
        {
            Session = session;
            RefreshDisplay();
        }

        public FieldCollectingSessionDefinition Session { get; }
        private string Display { get; set; } = string.Empty;

        public void RefreshDisplay()
        {
            // Format is the start date as yyyy-MM-dd, two spaces, the name, two spaces, then the
            // status in square brackets.
            Display = $"{Session.StartDate:yyyy-MM-dd}  {Session.Name}  [{Session.Status}]";
        }

        public override string ToString() => Display;
    }

    /// <summary>
    /// Removes the selected specimen link after confirmation, with No as the default button. The
    /// link is also detached from the record file, then the session is saved and the views are
    /// refreshed.
    /// </summary>
    private void RemoveSpecimen()
    {
        var link = _current is null ? null : SelectedSpecimenLink;
        if (_current is null || link is null)
        {
            return;
        }

        // Label for the prompt: the inventory number, else the record file name without its
        // extension (a blank inventory and "A12.json" give "A12"), else the word "specimen".
        var identity = FirstNonEmpty(link.InventoryNumber, Path.GetFileNameWithoutExtension(link.RecordPath)) ?? "specimen";
        if (MessageBox.Show(this, $"Remove {identity} from this field session?\n\nThe specimen record itself will not be deleted.", "Remove specimen", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        // A failed detach is only reported as a warning; the link is still removed from the
        // session below.
        try { _detachExisting(link.RecordPath, _current.Id); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Remove specimen link", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        _current.Specimens.Remove(link);
        _current.ModifiedUtc = DateTime.UtcNow;
        MarkDirty();
        SaveSessions(false);
        // The cached lookup is dropped so the following refresh rebuilds it from the current
        // entries.
        InvalidateEntryLookup();
        RefreshAll();
    }

    private void OpenSelectedRecord()
    {
        var link = SelectedSpecimenLink;
        if (link is null) return;
        // A missing file is reported rather than passed to the opener.
        if (!File.Exists(link.RecordPath))
        {
            MessageBox.Show(this, "The specimen record is no longer available:\n\n" + link.RecordPath, "Field session", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _openRecord(link.RecordPath);
    }

    /// <summary>
    /// Writes one quoted CSV row per linked specimen under a fixed header, and the file is written
    /// as UTF-8 with a byte-order mark. Matching each link through FindRecordForLink can repair
    /// stale paths or ids and mark the session dirty as a side effect of exporting.
    /// </summary>
    private void ExportSpecimenInventory()
    {
        if (_current is null) return;
        using var sfd = new SaveFileDialog { Title = "Export field-session specimen inventory", Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*", FileName = SafeFileName(_current.Name) + "_specimens.csv" };
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        var sb = new StringBuilder();
        sb.AppendLine("Session,Date,Site,Inventory,Field number,Taxon,Record path,Field note");
        var entries = GetEntryLookup();
        foreach (var link in _current.Specimens)
        {
            var entry = FindRecordForLink(link, entries);
            var taxon = entry is null ? string.Empty : DescribeTaxon(entry.Record);
            // The link's own inventory number wins, and the record's is used only when the link's
            // is blank.
            var inventory = FirstNonEmpty(link.InventoryNumber, entry?.Record.RecordIdentity?.InventoryNumber) ?? string.Empty;
            sb.AppendLine(string.Join(",", QuoteCsvField(_current.Name), QuoteCsvField(_current.StartDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), QuoteCsvField(_current.SiteDisplayName), QuoteCsvField(inventory), QuoteCsvField(link.FieldNumber), QuoteCsvField(taxon), QuoteCsvField(link.RecordPath), QuoteCsvField(link.FieldNote)));
        }
        File.WriteAllText(sfd.FileName, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// Always wraps the value in double quotes and doubles any inner quote, so a"b becomes "a""b";
    /// null becomes an empty quoted field.
    /// </summary>
    private static string QuoteCsvField(string? value) => "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Asks about unsaved changes only when the dirty flag is set. Cancel keeps the form open, No
    /// closes without saving, and Yes saves first.
    /// </summary>
    private void ConfirmSaveOnClose(object? sender, FormClosingEventArgs e)
    {
        if (!_dirty) return;
        var result = MessageBox.Show(this, "Save changes to field collecting sessions before closing?", "Field sessions", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (result == DialogResult.Cancel) e.Cancel = true;
        else if (result == DialogResult.Yes)
        {
            SaveSessions(false);
            // If the flag is still set after the save attempt, closing is cancelled so the unsaved
            // changes stay in the form.
            if (_dirty) e.Cancel = true;
        }
    }

    /// <summary>
    /// Builds the path-to-entry map once from the provider and reuses it until it is invalidated.
    /// Keys are normalized paths compared without case, a later entry with the same key replaces an
    /// earlier one, and any entry that throws while being keyed is skipped.
    /// </summary>
    private IReadOnlyDictionary<string, RecordEntry> GetEntryLookup()
    {
        if (_entryLookupCache is not null) return _entryLookupCache;
        var lookup = new Dictionary<string, RecordEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in _entriesProvider())
            try { lookup[NormalizePath(entry.FilePath)] = entry; } catch { }
        _entryLookupCache = lookup;
        return lookup;
    }

    private void InvalidateEntryLookup() => _entryLookupCache = null;

    private RecordEntry? FindEntryByPath(string path) => GetEntryLookup().TryGetValue(NormalizePath(path), out var entry) ? entry : null;

    /// <summary>
    /// Finds a link's record by path first, or by the record's unique id when the path no longer
    /// matches. Both routes can write repaired data back into the link and mark the session dirty.
    /// </summary>
    private RecordEntry? FindRecordForLink(FieldSessionSpecimenLink link, IReadOnlyDictionary<string, RecordEntry> entries)
    {
        if (entries.TryGetValue(NormalizePath(link.RecordPath), out var entry))
        {
            var uniqueId = entry.Record.RecordIdentity?.UniqueId?.ToString("D");
            // The record's id in hyphenated "D" form is copied into a link that has none, so the
            // link can be recovered by id later.
            if (string.IsNullOrWhiteSpace(link.RecordUniqueId) && !string.IsNullOrWhiteSpace(uniqueId))
            {
                link.RecordUniqueId = uniqueId;
                MarkDirty();
            }
            return entry;
        }
        if (string.IsNullOrWhiteSpace(link.RecordUniqueId))
            return null;
        // Fallback for moved or renamed files: a full scan of all entries for a matching unique
        // id, compared without case.
        var recovered = entries.Values.FirstOrDefault(value => string.Equals(value.Record.RecordIdentity?.UniqueId?.ToString("D"), link.RecordUniqueId, StringComparison.OrdinalIgnoreCase));
        if (recovered is null)
            return null;
        // The link is repointed to the found file, and the record's inventory number replaces the
        // link's unless the record's is blank.
        link.RecordPath = Path.GetFullPath(recovered.FilePath);
        link.InventoryNumber = FirstNonEmpty(recovered.Record.RecordIdentity?.InventoryNumber, link.InventoryNumber);
        MarkDirty();
        return recovered;
    }

    /// <summary>
    /// Returns a gallery-sized thumbnail from the shared cache. When the path is blank, no image
    /// comes back or loading throws, it draws a bordered placeholder reading "No image" at the same
    /// size.
    /// </summary>
    private Bitmap? LoadSpecimenImage(string imagePath)
    {
        if (!string.IsNullOrWhiteSpace(imagePath))
            try { var image = ThumbnailCache.GetThumbnail(imagePath, "SpecimenImages", _galleryImages.ImageSize, false); if (image is not null) return image; } catch { }
        var bmp = new Bitmap(_galleryImages.ImageSize.Width, _galleryImages.ImageSize.Height);
        using var g = Graphics.FromImage(bmp);
        g.Clear(SystemColors.ControlLightLight);
        using var pen = new Pen(SystemColors.ControlDark);
        g.DrawRectangle(pen, 0, 0, bmp.Width - 1, bmp.Height - 1);
        TextRenderer.DrawText(g, "No image", Font, new Rectangle(0, 0, bmp.Width, bmp.Height), SystemColors.GrayText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        return bmp;
    }

    /// <summary>
    /// Resolves the record's primary extracted image against four folders in order: the record's
    /// own folder, the images folder, the data folder and the application folder. A result is
    /// returned only if the file actually exists.
    /// </summary>
    private static string? ResolveImagePath(RecordEntry entry)
    {
        var raw = entry.Record.SourceAndAssets?.PrimaryImage?.ExtractedFile;
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var resolved = ImageFolderResolver.ResolveFilePath(raw, null, new[] { Path.GetDirectoryName(entry.FilePath)!, CollectionDataPathProvider.ImagesFolder, CollectionDataPathProvider.DataFolder, AppContext.BaseDirectory });
        return !string.IsNullOrWhiteSpace(resolved) && File.Exists(resolved) ? resolved : null;
    }

    /// <summary>
    /// Returns "Genus species" only when both parts are present. Otherwise it falls back to the
    /// first non-blank rank among genus, family, order, class and phylum, and then to
    /// "Unidentified".
    /// </summary>
    private static string DescribeTaxon(MuseumSpecimenRecord record)
    {
        var classification = record.TaxonomyAndIdentification?.ScientificClassification;
        var genus = TrimOrNull(classification?.Genus);
        var species = TrimOrNull(classification?.Species);
        return genus is not null && species is not null ? genus + " " + species : genus ?? TrimOrNull(classification?.Family) ?? TrimOrNull(classification?.Order) ?? TrimOrNull(classification?.Class) ?? TrimOrNull(classification?.Phylum) ?? "Unidentified";
    }

    /// <summary>
    /// Produces a comparable key: a full path with trailing separators removed, so "dir\" and "dir"
    /// match. Blank input gives an empty string, and a path that cannot be expanded falls back to
    /// its trimmed text.
    /// </summary>
    private static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        try { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        catch { return path.Trim(); }
    }

    /// <summary>
    /// Tries each dotted path in order, stepping only through objects, and returns the first value
    /// found that is not blank, trimmed. Non-string values use their raw JSON text, so a number 42
    /// gives "42".
    /// </summary>
    private static string? ReadJsonValue(JsonElement element, params string[] paths)
    {
        foreach (var path in paths)
        {
            var current = element;
            var found = true;
            foreach (var name in path.Split('.'))
            {
                if (current.ValueKind != JsonValueKind.Object || !TryGetJsonProperty(current, name, out current)) { found = false; break; }
            }
            if (!found) continue;
            var value = current.ValueKind == JsonValueKind.String ? current.GetString() : current.ToString();
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }
        return null;
    }

    private static bool TryGetJsonProperty(JsonElement element, string name, out JsonElement value)
    {
        // An exact-case match is tried first, then a scan that takes the first property matching
        // without regard to case.
        if (element.TryGetProperty(name, out value)) return true;
        foreach (var property in element.EnumerateObject())
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)) { value = property.Value; return true; }
        value = default;
        return false;
    }

    private static string? ReadUniqueIdFromFile(string? recordPath)
    {
        // Returns null for a blank or missing path and for any read or parse failure. Trailing
        // commas and comments in the file are tolerated.
        if (string.IsNullOrWhiteSpace(recordPath) || !File.Exists(recordPath)) return null;
        try { using var document = JsonDocument.Parse(SharedJsonFileStore.ReadText(recordPath, false), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); return ReadJsonValue(document.RootElement, "record_identity.unique_id"); }
        catch { return null; }
    }

    private static string NormalizeStatus(string? value) => StatusValues.FirstOrDefault(status => string.Equals(status, value, StringComparison.OrdinalIgnoreCase)) ?? "Planned";
    private static string? TrimOrNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// Returns the first value that is not blank, already trimmed, or null when every value is
    /// blank.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
    /// <summary>
    /// Replaces each character the platform forbids in file names with an underscore, so "A/B"
    /// becomes "A_B". A result that is blank falls back to "field_session".
    /// </summary>
    private static string SafeFileName(string value) { var safe = value; foreach (var invalid in Path.GetInvalidFileNameChars()) safe = safe.Replace(invalid, '_'); return string.IsNullOrWhiteSpace(safe) ? "field_session" : safe.Trim(); }

    /// <summary>
    /// The one-line handlers below only forward control events to the form's operations.
    /// </summary>
    private void OnParticipantsClick(object? sender, EventArgs e) => ShowParticipantPicker();
    private void OnAddStationClick(object? sender, EventArgs e) => AddStation();
    private void OnDuplicateStationClick(object? sender, EventArgs e) => CopyStation();
    private void OnDeleteStationClick(object? sender, EventArgs e) => DeleteStation();
    private void OnDefaultStationClick(object? sender, EventArgs e) => SetDefaultStation();
    private void OnOpenSiteClick(object? sender, EventArgs e) => OpenSelectedSiteRecord();
    private void OnStationSelectionChanged(object? sender, EventArgs e) => LoadStationDetails();
    private void OnChooseMeasuredPositionClick(object? sender, EventArgs e) => AssignMeasuredPosition();
    private void OnClearMeasuredPositionClick(object? sender, EventArgs e) => ClearMeasuredPosition();
    private void AddPhotoMedia(object? sender, EventArgs e) => AddMediaFiles("Photo");
    private void AddDocumentMedia(object? sender, EventArgs e) => AddMediaFiles("Document");
    private void OnEditMediaClick(object? sender, EventArgs e) => EditSelectedMedia();
    private void OnOpenMediaClick(object? sender, EventArgs e) => OpenSelectedMedia();
    private void OnRemoveMediaClick(object? sender, EventArgs e) => RemoveSelectedMedia();
    private void OnMediaListDoubleClick(object? sender, EventArgs e) => OpenSelectedMedia();
    private void EnableEditing(object? sender, EventArgs e) => ValidateSession(true);

    private void SaveSession(object? sender, EventArgs e)
    {
        // Marks dirty and saves only when SyncSiteVisit returns true for the current session;
        // otherwise nothing is written.
        if (_current is not null && SyncSiteVisit(_current, false))
        {
            MarkDirty();
            SaveSessions(false);
        }
    }

    private void OnDetailsComboTextChanged(object? sender, EventArgs e) => OnDetailsChanged();

    private void OnSiteChanged(object? sender, EventArgs e)
    {
        // Ignored while the form is loading values itself, so programmatic selection does not
        // count as an edit.
        if (_loading || _advancedLoading) return;
        var site = _site.SelectedItem as SiteItem;
        var siteChanging = _current is not null && !MatchesSiteRecord(_current, site);
        var clearMeasuredLinks = false;
        if (siteChanging && _current is not null)
        {
            // Measured-section links belong to the old site, so changing the site requires the
            // user to agree to clearing them.
            var linkedCount = _current.Stations.Count(station => station.HasMeasuredStratigraphicLink);
            if (linkedCount > 0)
            {
                if (MessageBox.Show(this, $"This session has {linkedCount} station(s) linked to the current Site's measured section. Changing Sites requires those precise measured-section links to be cleared.\n\nFormation, Member, Bed, lithology and station notes will be kept. Continue?", "Change Field Session Site", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    // Reselects the stored site with the loading flag raised so this handler does
                    // not run again, then restores the flag's previous value.
                    var wasAdvancedLoading = _advancedLoading;
                    _advancedLoading = true;
                    try { SelectSite(_current.SiteRecordPath, _current.SiteDisplayName, _current.SiteRecordUniqueId); }
                    finally { _advancedLoading = wasAdvancedLoading; }
                    return;
                }
                clearMeasuredLinks = true;
            }
        }
        // The new selection is committed before the measured links are cleared. The site cache is
        // then dropped before the summaries are rebuilt.
        CommitDetailsToSession();
        if (clearMeasuredLinks && _current is not null)
        {
            foreach (var station in _current.Stations.Where(station => station.HasMeasuredStratigraphicLink))
                FieldSessionStratigraphicLinkService.ClearMeasuredLink(station);
        }
        MarkDirty();
        ClearSiteRecordCache();
        RefreshSiteSummary();
        UpdateSummary();
    }

    private void OnTemperatureKnownChanged(object? sender, EventArgs e) => OnFieldValueChanged();
    private void OnTemperatureChanged(object? sender, EventArgs e) => OnFieldValueChanged();
    private void OnGroundConditionChanged(object? sender, EventArgs e) => OnFieldValueChanged();
    private void OnRecentRainChanged(object? sender, EventArgs e) => OnFieldValueChanged();
    private void OnAutoSyncSiteVisitChanged(object? sender, EventArgs e) => OnFieldValueChanged();
    private void OnStationTextChanged(object? sender, EventArgs e) => OnStationFieldChanged();
    private void OnStationComboTextChanged(object? sender, EventArgs e) => OnStationFieldChanged();
    private void OnStationGroupChanged(object? sender, EventArgs e) => RefreshFormationOptions();
    private void OnStationFormationChanged(object? sender, EventArgs e) => RefreshMemberOptions();
    private void OnStationMemberChanged(object? sender, EventArgs e) => RefreshBedOptions();
    private void OnStationPeriodChanged(object? sender, EventArgs e) => RefreshEpochOptions();
    private void OnStationEpochChanged(object? sender, EventArgs e) => RefreshStageOptions();

    /// <summary>
    /// Requires a current session; the id comparison ignores case.
    /// </summary>
    private bool IsDefaultStation(FieldStationDefinition station) => string.Equals(station.Id, _current!.DefaultStationId, StringComparison.OrdinalIgnoreCase);

    private void HandlePositionBesideOwner(object? sender, EventArgs e) => PositionBesideOwner();
    private void OnSaveSessionsClick(object? sender, EventArgs e) => SaveSessions(false);
    private void ShowSessionHelp(object? sender, EventArgs e) => HtmlHelpService.ShowContext(this, HelpContextIds.FieldCollectingSessions);

    private void CloseForm(object? sender, EventArgs e)
    {
        Close();
    }

    /// <summary>
    /// F1 opens help for the selected tab, F5 drops the cached lookup and refreshes, and Ctrl+S
    /// saves. Each sets Handled so the key goes no further.
    /// </summary>
    private void HandleShortcutKeys(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.F1)
        {
            HtmlHelpService.ShowContext(this, SelectedTabHelpId());
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.F5)
        {
            InvalidateEntryLookup(); RefreshAll();
            e.Handled = true;
        }
        else if (e.Control && e.KeyCode == Keys.S)
        {
            SaveSessions(false);
            e.Handled = true;
        }
    }

    private void OnNewSessionClick(object? sender, EventArgs e) => CreateSession();
    private void OnDuplicateSessionClick(object? sender, EventArgs e) => DuplicateSession();
    private void OnDeleteSessionClick(object? sender, EventArgs e) => DeleteSession();
    private void OnSessionListSelectionChanged(object? sender, EventArgs e) => OnSessionSelectionChanged();
    private void OnCreateSpecimensClick(object? sender, EventArgs e) => CreateSpecimens();
    private void OnLinkSpecimensClick(object? sender, EventArgs e) => LinkExistingSpecimens();
    private void OnRemoveSpecimenClick(object? sender, EventArgs e) => RemoveSpecimen();
    private void OnOpenRecordClick(object? sender, EventArgs e) => OpenSelectedRecord();
    private void OnApplyInheritedClick(object? sender, EventArgs e) => ApplyInheritedInformation();
    private void OnExportClick(object? sender, EventArgs e) => ExportSpecimenInventory();
    private void OnSpecimenGallerySelectionChanged(object? sender, EventArgs e) => OpenFollowedRecord();
    private void OnOpenRecordMenuClick(object? sender, EventArgs e) => OpenSelectedRecord();
    private void OnSaveSpecimenDetailsClick(object? sender, EventArgs e) => SaveSpecimenDetails();

    private void OpenChecklistRecord(object? sender, DataGridViewCellEventArgs e)
    {
        // A row index of -1 is the header row, and rows whose tag is not a specimen link are
        // ignored.
        if (e.RowIndex < 0 || _checklist.Rows[e.RowIndex].Tag is not FieldSessionSpecimenLink link) return;
        // Unlike OpenSelectedRecord, a missing file is skipped here without any message.
        if (File.Exists(link.RecordPath)) _openRecord(link.RecordPath);
    }

    /// <summary>
    /// These three handlers all forward to OnDetailsChanged.
    /// </summary>
    private void HandleCommandThirtySeven(object? sender, EventArgs e) => OnDetailsChanged();
    private void HandleCommandThirtyEight(object? sender, EventArgs e) => OnDetailsChanged();
    private void HandleCommandThirtyNine(object? sender, EventArgs e) => OnDetailsChanged();
}
