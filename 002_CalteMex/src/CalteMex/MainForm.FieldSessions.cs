/*
 * Coordinates the field collecting session tools of the main window and several other tool windows
 * that are opened from it. The session manager is a modeless window, one per sessions file. It
 * receives callbacks bound to the active collection's paths, so it can create specimens, link or
 * unlink existing ones, and open records. Specimen creation chains several JSON transforms (site
 * record, template, session and station data, inventory number), saves the result and updates the
 * search index. Callbacks from one manager share a cached entry list and a set of known inventory
 * numbers. The remaining methods check licence, permission and pending-change gates before they
 * open user, monetary, taxonomy and key-builder tools.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using WinFormsMdiPrototype;
using CalteMex.Storage;

using CalteMex.UI;
using CalteMex.Entities;
using CalteMex.FieldSessions;

namespace CalteMex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Keeps at most one manager window per sessions file. Reopening for the same file restores
        /// and focuses the existing window, and a different file closes the old window and builds a
        /// new one.
        /// </summary>
        private void OpenFieldCollectingSessionManager()
        {
            // The writability gate runs before any path or window work, so a read-only collection
            // never reaches the manager.
            if (!RequireWritableCollection("manage field collecting sessions"))
                return;

            try
            {
                var paths = _collectionContext.Paths;
                if (paths == null)
                {
                    MessageBox.Show(
                        this,
                        "Select a collection before opening Field Collecting Sessions.",
                        "Field Collecting Sessions",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                // A disposed window counts as absent, so its stale reference is replaced rather
                // than reused.
                if (_fieldCollectingSessionManager != null
                    && !_fieldCollectingSessionManager.IsDisposed)
                {
                    // Full paths are compared without regard to case, so a relative and an
                    // absolute spelling of the same sessions file count as one window.
                    if (string.Equals(
                        Path.GetFullPath(_fieldCollectingSessionManager.SessionsPath),
                        Path.GetFullPath(paths.FieldSessionsFile),
                        StringComparison.OrdinalIgnoreCase))
                    {
                        if (_fieldCollectingSessionManager.WindowState == FormWindowState.Minimized)
                            _fieldCollectingSessionManager.WindowState = FormWindowState.Normal;

                        _fieldCollectingSessionManager.BringToFront();
                        _fieldCollectingSessionManager.Activate();
                        return;
                    }

                    // The field is cleared here and also in the FormClosed handler below, so it
                    // never points at a closed manager.
                    _fieldCollectingSessionManager.Close();
                    _fieldCollectingSessionManager = null;
                }

                // The three folders are created up front so the manager and the create callback
                // can write sessions, read site records and save specimens without checking for
                // them.
                Directory.CreateDirectory(paths.FieldSessionsFolder);
                Directory.CreateDirectory(paths.SitesFolder);
                Directory.CreateDirectory(paths.FossilsFolder);

                // Filled lazily by the entries callback on first use and reset to null after each
                // link or unlink, so the next request rescans the files instead of showing stale
                // links.
                IReadOnlyList<RecordEntry> fieldSessionEntriesCache = null;
                // Built once when the manager opens, with values trimmed and compared
                // case-insensitively, so " AB-12" and "ab-12" count as the same number. Every
                // create call from this window adds to the same set, so numbers created during
                // this window's life are also rejected as duplicates.
                HashSet<string> knownInventoryNumbers = new HashSet<string>(
                    LoadScanEntries(paths)
                        .Select(entry => entry.Record?.RecordIdentity?.InventoryNumber)
                        .Where(id => !string.IsNullOrWhiteSpace(id))
                        .Select(id => id.Trim()),
                    StringComparer.OrdinalIgnoreCase);

                // Every callback closes over this call's paths, cache and number set, so a manager
                // keeps working against the collection it was opened for.
                var form = new FieldCollectingSessionManagerForm(
                    () => fieldSessionEntriesCache ?? (fieldSessionEntriesCache = LoadScanEntries(paths)),
                    paths.FieldSessionsFile,
                    paths.SitesFolder,
                    (session, request) =>
                        CreateSpecimenFromFieldSession(
                            paths,
                            session,
                            request,
                            knownInventoryNumbers),
                    ApplySearchFilter,
                    (fullPath, session, linkSpecimen) =>
                    {
                        // The specimen file is rewritten first, then the cache is dropped, then
                        // the record opens. The next entries request therefore rereads the file
                        // that now carries the new link.
                        LinkSpecimenToSession(
                            fullPath,
                            session,
                            linkSpecimen);

                        fieldSessionEntriesCache = null;

                        OpenFieldSessionRecord(fullPath);
                    },
                    (path, sessionId) =>
                    {
                        // Dropping the cache after the unlink makes the manager's next entry
                        // listing rebuild from disk.
                        UnlinkSpecimenFromSession(path, sessionId);
                        fieldSessionEntriesCache = null;
                    },
                    path => OpenFieldSessionRecord(path));

                _fieldCollectingSessionManager = form;
                // Clearing the reference on close lets the next open call build a fresh window.
                form.FormClosed += (_, __) =>
                {
                    _fieldCollectingSessionManager = null;
                };

                // Shown modeless with this form as owner, so the main window stays usable while
                // the manager is open.
                form.Show(this);

                SetStatus(
                    "Field Collecting Session Manager opened beside CalteMex.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    ex.Message,
                    "Field Collecting Sessions",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Read-only preview: the only disk access is a File.Exists check on the sessions file,
        /// which picks one of two messages.
        /// </summary>
        private void PreviewFieldCollectingSessions()
        {
            try
            {
                var paths = _collectionContext.Paths;
                if (paths == null)
                {
                    MessageBox.Show(
                        this,
                        "Select a collection before previewing Field Collecting Sessions.",
                        "Field Collecting Sessions — Pro Preview",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                // The wording depends only on whether the sessions file exists; its content is
                // never read.
                string state = File.Exists(paths.FieldSessionsFile)
                    ? "CalteMex found an existing field-session file for the active collection. The Pro edition can create, edit, link and manage structured collecting sessions."
                    : "No field sessions have been created for this collection yet. The Pro edition can create sessions, reuse shared field context, and link or create specimens from a session.";

                MessageBox.Show(
                    this,
                    state + Environment.NewLine + Environment.NewLine +
                    "Preview is read-only. No session file, specimen JSON, or site record will be created or changed.",
                    "Field Collecting Sessions — Pro Preview",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    ex.Message,
                    "Field Collecting Sessions — Pro Preview",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Routes a record to the view that suits its folder. Files under the Fossils folder go to
        /// a classification view and files under the Sites folder go to a site view; anything else
        /// is passed to the generic OpenFile. A blank or missing path returns silently.
        /// </summary>
        private void OpenFieldSessionRecord(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath) || !File.Exists(fullPath))
                return;

            // The path is normalized before the folder checks so relative inputs are compared as
            // full paths.
            fullPath = Path.GetFullPath(fullPath);

            try
            {
                // The folder checks use the provider's current collection folders, not the paths
                // captured by the manager.
                if (CalteMex.Collections.CollectionDataPathProvider.IsWithinFolder(
                        fullPath,
                        CalteMex.Collections.CollectionDataPathProvider.FossilsFolder))
                {
                    var child = EnsureClassificationView(fullPath);
                    child.LoadRecord(fullPath);
                    child.Activate();
                    // Deferred display refreshes resume only after the record has loaded and the
                    // child is active.
                    child.ResumePendingRecordDisplayRefresh();
                    SetStatus("Field-session specimen: " + Path.GetFileName(fullPath));
                    return;
                }

                if (CalteMex.Collections.CollectionDataPathProvider.IsWithinFolder(
                        fullPath,
                        CalteMex.Collections.CollectionDataPathProvider.SitesFolder))
                {
                    // The first site view that is still alive is reused, and the new record
                    // replaces whatever it was showing.
                    var existing = MdiChildren
                        .OfType<FossilSiteViewForm>()
                        .FirstOrDefault(x => !x.IsDisposed);

                    if (existing == null)
                        existing = OpenSiteView(
                            Path.GetFileName(fullPath),
                            fullPath);

                    existing.LoadRecord(fullPath);
                    existing.Activate();
                    SetStatus("Field-session Site: " + Path.GetFileName(fullPath));
                    return;
                }

                OpenFile(fullPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    ex.Message,
                    "Field Collecting Session",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
        /// <summary>
        /// Creates a specimen file from a session and returns its full path. The site record is
        /// merged into the new-record template, session and station data are applied, and the
        /// inventory number is set last so it overrides anything earlier steps wrote. The file is
        /// then saved and indexed.
        /// </summary>
        private string CreateSpecimenFromFieldSession(
            CalteMex.Collections.CollectionPaths paths,
            FieldCollectingSessionDefinition session,
            FieldSpecimenCreationRequest request,
            HashSet<string> knownInventoryNumbers)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            if (request == null) throw new ArgumentNullException(nameof(request));

            // A blank inventory number or a missing site record stops creation before the number
            // is reserved.
            if (string.IsNullOrWhiteSpace(request.InventoryNumber))
                throw new InvalidOperationException("Inventory number is required.");

            if (string.IsNullOrWhiteSpace(session.SiteRecordPath) ||
                !File.Exists(session.SiteRecordPath))
                throw new InvalidOperationException(
                    "The field session's site record is not available.");

            string inventory = request.InventoryNumber.Trim();

            // HashSet.Add returns false for a number already known, so the same call both checks
            // for a duplicate and reserves the number.
            if (!knownInventoryNumbers.Add(inventory))
                throw new InvalidOperationException(
                    $"Inventory number '{inventory}' already exists in the active collection.");

            string template = BuildNewRecordTemplate();

            string raw = SharedJsonFileStore.ReadText(session.SiteRecordPath);

            // The site record's text supplies the starting specimen content, which
            // BuildSpecimenJson then extends.
            string jsonText = CreateSpecimenFromSite(
                template,
                raw);

            jsonText = BuildSpecimenJson(
                jsonText,
                session,
                request);

            jsonText = SetInventoryNumber(
                jsonText,
                inventory);

            // Only the steps inside this block release the reservation on failure. After a failed
            // save or index update, the same number can be tried again without a false duplicate
            // error.
            try
            {
                string path = BuildUniqueSpecimenPath(
                    paths.FossilsFolder,
                    inventory);

                JsonStore.SaveRawJson(
                    path,
                    jsonText,
                    "Create specimen from field collecting session");

                UpdateSearchIndexForFile(path, jsonText);

                return Path.GetFullPath(path);
            }
            catch
            {
                knownInventoryNumbers.Remove(inventory);
                throw;
            }
        }
        /// <summary>
        /// Adds session and station context to a specimen JSON string and returns it indented. Most
        /// optional values are written only when non-blank, so values already in the template
        /// survive. Notes are appended to any existing text rather than replacing it.
        /// </summary>
        private static string BuildSpecimenJson(
            string jsonText,
            FieldCollectingSessionDefinition session,
            FieldSpecimenCreationRequest request)
        {
            JsonNode root;

            try
            {
                root = JsonNode.Parse(jsonText);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "The new specimen JSON is invalid.",
                    ex);
            }

            // JsonNode.Parse can return an array or scalar, and those are rejected because every
            // later step adds properties to an object.
            if (!(root is JsonObject obj))
                throw new InvalidOperationException(
                    "The new specimen JSON does not contain a valid root object.");

            // A null Stations list is treated as empty. If no id matches, station is null and
            // every station-derived value in the link block below is written as JSON null.
            FieldStationDefinition station =
                (session.Stations ?? new List<FieldStationDefinition>())
                .FirstOrDefault(x =>
                    string.Equals(
                        x.Id,
                        request.StationId,
                        StringComparison.OrdinalIgnoreCase));

            // The whole block is replaced, so a specimen keeps the details of only one session
            // link.
            obj["field_collecting_session"] = new JsonObject
{
    ["session_id"] = session.Id,
    ["session_name"] = session.Name,
    ["field_number"] = request.FieldNumber,
    ["station_id"] = request.StationId,
    ["station_code"] = station?.Code,

    ["stratigraphic_section_id"] = station?.StratigraphicSectionId,
    ["stratigraphic_formation_id"] = station?.StratigraphicFormationId,
    ["stratigraphic_member_id"] = station?.StratigraphicMemberId,
    ["stratigraphic_bed_id"] = station?.StratigraphicBedId,
    ["stratigraphic_horizon_id"] = station?.StratigraphicHorizonId,
    ["position_above_bed_base_m"] = station?.PositionAboveBedBaseM,

    ["bag_number"] = request.BagNumber,
    ["lot_number"] = request.LotNumber
};

            JsonObject provenance =
                GetOrAddObject(obj, "provenance");

            JsonObject acquisition =
                GetOrAddObject(provenance, "acquisition_details");

            // Collector, method and legal status overwrite template values only when the session
            // has text for them.
            if (!string.IsNullOrWhiteSpace(session.Collector))
                acquisition["collector"] = CreateNamedReference(session.Collector);

            if (!string.IsNullOrWhiteSpace(session.CollectionMethod))
                acquisition["method"] = CreateNamedReference(session.CollectionMethod);

            if (!string.IsNullOrWhiteSpace(session.LegalStatus))
                acquisition["legal_status"] = CreateNamedReference(session.LegalStatus);

            // The date is always overwritten with the start date, formatted as yyyy-MM-dd in the
            // invariant culture.
            acquisition["date"] = session.StartDate.Date.ToString(
                "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture);

            // Existing acquisition notes come first. For example, "From site." plus session "Dig
            // A" and field number "F-7" gives "From site. Field collecting session: Dig A. Field
            // number: F-7."
            string existingSpecimenNote =
                ReadLabelText(acquisition["notes"]);

            List<string> notes = new List<string>();

            if (!string.IsNullOrWhiteSpace(existingSpecimenNote))
                notes.Add(existingSpecimenNote.Trim());

            notes.Add(
                $"Field collecting session: {session.Name}.");

            // A date range is added only when the end day falls after the start day, so a same-day
            // session adds no range.
            if (session.EndDate.Date > session.StartDate.Date)
                notes.Add(
                    $"Session dates: {session.StartDate:yyyy-MM-dd} to {session.EndDate:yyyy-MM-dd}.");

            if (!string.IsNullOrWhiteSpace(request.FieldNumber))
                notes.Add(
                    $"Field number: {request.FieldNumber.Trim()}.");

            if (!string.IsNullOrWhiteSpace(request.BagNumber))
                notes.Add(
                    $"Field bag: {request.BagNumber.Trim()}.");

            if (!string.IsNullOrWhiteSpace(request.LotNumber))
                notes.Add(
                    $"Field lot: {request.LotNumber.Trim()}.");

            if (station != null)
            {
                notes.Add(
                    $"Field station: {station.DisplayName}.");

                if (!string.IsNullOrWhiteSpace(station.CollectionContext))
                    notes.Add(
                        "Collection context: " + station.CollectionContext.Trim() + ".");

                if (!string.IsNullOrWhiteSpace(station.ExposureType))
                    notes.Add(
                        "Exposure: " + station.ExposureType.Trim() + ".");

                if (!string.IsNullOrWhiteSpace(station.Notes))
                    notes.Add(station.Notes.Trim());
            }

            if (!string.IsNullOrWhiteSpace(request.Note))
                notes.Add(request.Note.Trim());

            // Blank entries are dropped before joining, so no double spaces appear.
            acquisition["notes"] = string.Join(
                " ",
                notes.Where(x => !string.IsNullOrWhiteSpace(x)));

            // Elevation is written only when the station value parses in the invariant culture.
            // "1234.5" becomes the number 1234.5, while "1234,5" or "1,234.5" fail to parse and
            // leave any existing elevation unchanged.
            if (station != null &&
                !string.IsNullOrWhiteSpace(station.ElevationM) &&
                double.TryParse(
                    station.ElevationM,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out double elevation))
            {
                provenance["elevation_m"] = elevation;
            }

            // Station coordinates win over session coordinates, and each axis is chosen
            // separately, so latitude can come from the station while longitude comes from the
            // session.
            string latitude =
                !string.IsNullOrWhiteSpace(station?.Latitude)
                    ? station.Latitude
                    : session.Latitude;

            string longitude =
                !string.IsNullOrWhiteSpace(station?.Longitude)
                    ? station.Longitude
                    : session.Longitude;

            // The GPS block is touched only when at least one coordinate is present.
            if (!string.IsNullOrWhiteSpace(latitude) ||
                !string.IsNullOrWhiteSpace(longitude))
            {
                JsonObject gps =
                    GetOrAddObject(provenance, "gps_coordinates");

                if (!string.IsNullOrWhiteSpace(latitude))
                    gps["latitude"] = latitude.Trim();

                if (!string.IsNullOrWhiteSpace(longitude))
                    gps["longitude"] = longitude.Trim();

                string datum =
                    !string.IsNullOrWhiteSpace(station?.Datum)
                        ? station.Datum
                        : session.Datum;

                // A blank datum from both the station and the session falls back to WGS84.
                gps["datum"] = string.IsNullOrWhiteSpace(datum)
                    ? "WGS84"
                    : datum.Trim();

                string precision =
                    !string.IsNullOrWhiteSpace(station?.PrecisionM)
                        ? station.PrecisionM
                        : session.PrecisionM;

                if (!string.IsNullOrWhiteSpace(precision))
                    gps["precision_m"] = precision.Trim();

                string existingGpsNote =
                    ReadLabelText(gps["note"]);

                // The GPS note names the station when one matched and the session otherwise. It is
                // appended after any existing note.
                string gpsNote =
                    station == null
                        ? "Coordinates recorded for field session " + session.Name + "."
                        : "Coordinates recorded for field station " + station.DisplayName + ".";

                gps["note"] =
                    string.IsNullOrWhiteSpace(existingGpsNote)
                        ? gpsNote
                        : existingGpsNote.Trim() + " " + gpsNote;
            }

            // Geology and stratigraphy come only from a matched station, and the linked
            // stratigraphic position runs second so its names can replace the station's text.
            if (station != null)
            {
                ApplyStationGeology(
                    obj,
                    station);

                ApplyStratigraphicPosition(
                    obj,
                    session,
                    station);
            }

            return obj.ToJsonString(
                new JsonSerializerOptions
                {
                    WriteIndented = true
                });
        }
        /// <summary>
        /// Builds the Id/Label pair used for every named field, with Id set to null and the label
        /// trimmed. Callers check for blank text first, because a null value would throw on Trim.
        /// </summary>
        private static JsonObject CreateNamedReference(string value)
        {
            return new JsonObject
            {
                ["Id"] = null,
                ["Label"] = value.Trim()
            };
        }
        /// <summary>
        /// Writes station lithostratigraphy, observed lithology and geological age into
        /// geology_and_context. Blank station values leave the existing entries as they are.
        /// </summary>
        private static void ApplyStationGeology(
            JsonObject root,
            FieldStationDefinition station)
        {
            JsonObject geologyAndContext =
                GetOrAddObject(root, "geology_and_context");

            JsonObject lith =
                GetOrAddObject(geologyAndContext, "lithostratigraphy");

            SetNamedReference(lith, "group", station.Group);
            SetNamedReference(lith, "formation", station.Formation);
            SetNamedReference(lith, "member", station.Member);
            SetNamedReference(lith, "bed", station.Bed);
            SetNamedReference(
                lith,
                "depositional_environment",
                station.DepositionalEnvironment);

            // The station's stratigraphic position is appended to the lithostratigraphy note,
            // after any text already there.
            if (!string.IsNullOrWhiteSpace(station.StratigraphicPosition))
            {
                string note = ReadLabelText(lith["note"]);

                string p =
                    "Field station stratigraphic position: "
                    + station.StratigraphicPosition.Trim()
                    + ".";

                lith["note"] = string.IsNullOrWhiteSpace(note)
                    ? p
                    : note.Trim() + " " + p;
            }

            JsonObject lith2 =
                GetOrAddObject(geologyAndContext, "observed_lithology");

            SetNamedReference(lith2, "lithology", station.Lithology);
            SetNamedReference(lith2, "certainty", station.LithologyCertainty);

            JsonObject age =
                GetOrAddObject(geologyAndContext, "geological_age");

            SetNamedReference(age, "period", station.Period);
            SetNamedReference(age, "epoch", station.Epoch);
            SetNamedReference(age, "stage", station.Stage);
            SetNamedReference(age, "regional_stage", station.RegionalStage);
            SetNamedReference(
                age,
                "stratigraphic_age_certainty",
                station.StratigraphicAgeCertainty);
        }
        /// <summary>
        /// Uses the position built from the session and station by the stratigraphic link service.
        /// A null position writes nothing.
        /// </summary>
        private static void ApplyStratigraphicPosition(
    JsonObject root,
    FieldCollectingSessionDefinition session,
    FieldStationDefinition station)
        {
            StratigraphicSpecimenPosition position =
                FieldSessionStratigraphicLinkService
                    .CreateSpecimenPosition(session, station);

            if (position == null)
                return;

            JsonObject geology =
                GetOrAddObject(root, "geology_and_context");

            // The position object is serialized as a whole, replacing any previous
            // stratigraphic_position.
            geology["stratigraphic_position"] =
                JsonSerializer.SerializeToNode(position);

            JsonObject lith =
                GetOrAddObject(geology, "lithostratigraphy");

            // Non-blank formation, member and bed names from the position replace the station-text
            // values written earlier by ApplyStationGeology.
            SetNamedReference(
                lith,
                "formation",
                position.FormationName);

            SetNamedReference(
                lith,
                "member",
                position.MemberName);

            SetNamedReference(
                lith,
                "bed",
                position.BedName);
        }
        /// <summary>
        /// Only non-blank labels are written, so a blank input leaves the existing property
        /// untouched.
        /// </summary>
        private static void SetNamedReference(
            JsonObject section,
            string propertyName,
            string label)
        {
            if (!string.IsNullOrWhiteSpace(label))
                section[propertyName] = CreateNamedReference(label);
        }

        /// <summary>
        /// Attaches an existing specimen to a session by rewriting only its
        /// field_collecting_session block; provenance and geology are left unchanged. A missing
        /// file throws, and the manager's link callback does not run its cache reset or record
        /// opening when that happens.
        /// </summary>
        private void LinkSpecimenToSession(
            string path,
            FieldCollectingSessionDefinition session,
            FieldSessionSpecimenLink link)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new FileNotFoundException(
                    "The specimen record is not available.",
                    path);

            string raw = SharedJsonFileStore.ReadText(path);

            // A non-object root gives null and is rejected below. Malformed text makes
            // JsonNode.Parse throw.
            JsonObject obj = JsonNode.Parse(raw) as JsonObject;

            if (obj == null)
                throw new InvalidOperationException(
                    "The specimen JSON is invalid.");

            // Uses the same case-insensitive station lookup as creation, so both paths write the
            // same link fields for the same station id.
            FieldStationDefinition station =
    (session.Stations ?? new List<FieldStationDefinition>())
    .FirstOrDefault(x =>
        string.Equals(
            x.Id,
            link.StationId,
            StringComparison.OrdinalIgnoreCase));

            obj["field_collecting_session"] = new JsonObject
            {
    ["session_id"] = session.Id,
    ["session_name"] = session.Name,
    ["field_number"] = link.FieldNumber,
    ["station_id"] = link.StationId,
    ["station_code"] = station?.Code,

    ["stratigraphic_section_id"] = station?.StratigraphicSectionId,
    ["stratigraphic_formation_id"] = station?.StratigraphicFormationId,
    ["stratigraphic_member_id"] = station?.StratigraphicMemberId,
    ["stratigraphic_bed_id"] = station?.StratigraphicBedId,
    ["stratigraphic_horizon_id"] = station?.StratigraphicHorizonId,
    ["position_above_bed_base_m"] = station?.PositionAboveBedBaseM,

    ["bag_number"] = link.BagNumber,
    ["lot_number"] = link.LotNumber
};

            string jsonText = obj.ToJsonString(
                new JsonSerializerOptions
                {
                    WriteIndented = true
                });

            // The file is saved before the search index is updated, so the index always reflects
            // text that was written.
            JsonStore.SaveRawJson(
                path,
                jsonText,
                "Link specimen to field collecting session");

            UpdateSearchIndexForFile(path, jsonText);
        }
        /// <summary>
        /// Removes a session link, but only when the specimen is linked to the given session id,
        /// compared without regard to case. A specimen linked to another session is left alone. A
        /// missing file, a non-object root or an absent link returns without writing.
        /// </summary>
        private void UnlinkSpecimenFromSession(
            string path,
            string sessionId)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return;

            string raw = SharedJsonFileStore.ReadText(path);

            JsonObject obj = JsonNode.Parse(raw) as JsonObject;

            if (obj == null)
                return;

            JsonObject link =
                obj["field_collecting_session"] as JsonObject;

            if (link == null)
                return;

            string linkedSessionId = ReadLabelText(link["session_id"]);

            if (!string.Equals(
                    linkedSessionId,
                    sessionId,
                    StringComparison.OrdinalIgnoreCase))
                return;

            // Only the link block is removed; data copied into provenance or geology at creation
            // time stays.
            obj.Remove("field_collecting_session");

            string jsonText = obj.ToJsonString(
                new JsonSerializerOptions
                {
                    WriteIndented = true
                });

            JsonStore.SaveRawJson(
                path,
                jsonText,
                "Remove field collecting session link");

            UpdateSearchIndexForFile(path, jsonText);
        }

        /// <summary>
        /// Opens user administration only after the feature, modify-licence and administrator
        /// checks all pass, in that order.
        /// </summary>
        private void OpenUserAdministration()
        {
            if (!RequireFeature(CalteMex.Licensing.CalteMexFeature.MultiUserAdministration))
                return;

            if (!RequireModifyLicense("manage application users"))
                return;

            if (!CalteMex.Security.CalteMexSession.IsAdministrator)
            {
                MessageBox.Show(
                    this,
                    "Only a CalteMex administrator can manage users.",
                    "User Administration",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            try
            {
                var store = new CalteMex.Security.CalteMexUserStore();
                using (var form = new CalteMex.Security.UserAdministrationForm(store))
                {
                    form.ShowDialog(this);
                    // The menu item's state is recomputed after the dialog closes, from the
                    // current administrator flag and licence.
                    if (_miUserAdministration != null)
                    {
                        _miUserAdministration.Enabled =
                            CalteMex.Security.CalteMexSession.IsAdministrator
                            && CalteMex.Licensing.CalteMexLicenseSession.Current.CanModify;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "User Administration could not be opened.\r\n\r\n" + ex.Message,
                    "User Administration",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Opens the monetary value spreadsheet as a modal dialog on the specimens repository
        /// folder. It stops with a message when that folder is blank or missing.
        /// </summary>
        private void OpenMonetaryValueSpreadsheet()
        {
            if (!RequireFeature(CalteMex.Licensing.CalteMexFeature.MonetaryValueSpreadsheet))
                return;

            if (!RequireWritableCollection("modify monetary values"))
                return;

            try
            {
                var fossilsFolder = _specimensRepositoryRoot;

                if (string.IsNullOrWhiteSpace(fossilsFolder) || !Directory.Exists(fossilsFolder))
                {
                    MessageBox.Show(
                        this,
                        "The active collection's Fossils folder is unavailable. Check the collection in Collection Manager.",
                        "Monetary value spreadsheet",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                using (var form = new MonetaryValueSpreadsheetForm(fossilsFolder))
                {
                    form.ShowDialog(this);
                    SetStatus("Monetary value spreadsheet closed.");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    ex.Message,
                    "Monetary value spreadsheet",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }         private void OpenTaxonomyManager()
        {
            // The taxonomy manager opens only after the writability check, confirmation of pending
            // edits and a successful reload of open specimens, so it starts from what is on disk.
            if (!RequireWritableCollection("modify taxonomy data"))
                return;

            if (!ConfirmPendingChangesBeforeSwitch("modifying taxonomy profiles"))
                return;

            if (!ReloadOpenSpecimens("before opening Taxonomy Manager"))
                return;

            string taxonomyFolder = CalteMex.Collections.CollectionDataPathProvider.TaxonomyFolder;

            // A blank folder means no collection is available; the folder is created only when a
            // path exists.
            if (string.IsNullOrWhiteSpace(taxonomyFolder))
            {
                MessageBox.Show(this, "Select an available collection before opening the Taxonomy Manager.", "Taxonomy Manager",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Directory.CreateDirectory(taxonomyFolder);

            using (var form = new TaxonomyManagerForm(taxonomyFolder))
            {
                form.ShowDialog(this);
                // Open specimens and repository entries are reloaded only when the dialog reports
                // a change, while the anatomy index and menus are reset on every close.
                if (form.TaxonomyOrSpecimensChanged)
                {
                    ReloadOpenSpecimens(
                        "after applying taxonomy changes",
                        forceRefreshClosedViews: true);
                    ReloadRepositoryEntries();
                }
                ResetAnatomyIndex();
                UpdateAnatomyMorphologyMenus();
                SetStatus("Taxonomy manager close.");
            }
        }
        /// <summary>
        /// Rereads each open classification view from disk and stops at the first failure, leaving
        /// later views unreloaded. The flag only chooses which consequence text the error message
        /// shows.
        /// </summary>
        private bool ReloadOpenSpecimens(
            string operationDescription,
            bool forceRefreshClosedViews = false)
        {
            foreach (var child in MdiChildren.OfType<ScientificClassificationViewForm>())
            {
                try
                {
                    child.ReloadRecordFromDisk();
                }
                catch (Exception ex)
                {
                    string consequence = forceRefreshClosedViews
                        ? "The taxonomy changes are already saved, but this open specimen could not be refreshed. Close and reopen it before editing so stale values are not saved over the coordinated update."
                        : "The taxonomy operation was stopped to avoid using stale specimen data.";

                    MessageBox.Show(
                        this,
                        "CalteMex could not reload an open specimen from disk " + operationDescription + ".\r\n\r\n" + consequence + "\r\n\r\n" + ex.Message,
                        "Taxonomy change safety check",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Throws when no collection folder is set. Otherwise it creates the taxonomy folder and
        /// returns its full path.
        /// </summary>
        private static string GetTaxonomyFolderPath()
        {
            string taxonomyFolder = CalteMex.Collections.CollectionDataPathProvider.TaxonomyFolder;

            if (string.IsNullOrWhiteSpace(taxonomyFolder))
                throw new InvalidOperationException(
                    "Select an available collection before creating or importing taxonomy profiles.");

            Directory.CreateDirectory(taxonomyFolder);
            return Path.GetFullPath(taxonomyFolder);
        }

        /// <summary>
        /// Keeps one modeless Taxon Key Builder. It is created when absent or disposed, and
        /// afterwards it is only shown, restored and focused.
        /// </summary>
        private void OpenTaxonKeyBuilder()
        {
            if (!RequireWritableCollection("build taxonomy data"))
                return;

            try
            {
                if (_taxonKeyBuilderForm == null || _taxonKeyBuilderForm.IsDisposed)
                {
                    string taxonomyFolder = CalteMex.Collections.CollectionDataPathProvider.TaxonomyFolder;

                    if (string.IsNullOrWhiteSpace(taxonomyFolder))
                        throw new InvalidOperationException(
                            "Select an available collection before opening Taxon Key Builder.");

                    Directory.CreateDirectory(taxonomyFolder);
                    _taxonKeyBuilderForm = new App.Dialogs.TaxonKeyBuilderForm(
                        taxonomyFolder);

                    // The closed handler is attached once, when the form is created.
                    _taxonKeyBuilderForm.FormClosed += OnTaxonKeyBuilderClosed;
                }

                // Show is called only for a hidden window; a visible one is just restored and
                // focused.
                if (!_taxonKeyBuilderForm.Visible)
                    _taxonKeyBuilderForm.Show(this);

                if (_taxonKeyBuilderForm.WindowState == FormWindowState.Minimized)
                    _taxonKeyBuilderForm.WindowState = FormWindowState.Normal;

                _taxonKeyBuilderForm.BringToFront();
                _taxonKeyBuilderForm.Activate();
                SetStatus("Taxon Key Builder opened.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    ex.Message,
                    "Taxon Key Builder",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                SetStatus("Unable to open Taxon Key Builder.");
            }
        }

        /// <summary>
        /// Public entry point that forwards to OpenCollectionExplorer.
        /// </summary>
        public void OpenCollectionExplorerFromFeature()
        {
            OpenCollectionExplorer();
        }

        /// <summary>
        /// Public entry point that opens the explorer limited to the given paths under the given
        /// title.
        /// </summary>
        public void OpenCollectionExplorerScopeFromFeature(
            IReadOnlyList<string> paths,
            string scopeTitle)
        {
            ShowExplorerForMatrixSelection(paths, scopeTitle);
        }

    }
}
