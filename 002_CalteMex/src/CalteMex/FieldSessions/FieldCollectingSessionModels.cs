/*
 * Holds the JSON models for field-collecting sessions (sessions, their stations, numbering
 * pattern, media and specimen links), two plain request and option types, and a static store that
 * reads and writes every session as one file. Load resolves the file path and rewrites stored
 * portable paths into runtime paths before deserializing. It then repairs each session in place:
 * it replaces null lists, restores blank defaults, migrates the legacy participant and weather
 * fields, fills station ids, reconciles the default station and keeps the end date from falling
 * before the start date. Save calls a mutation guard, then normalizes paths back for storage and
 * writes with a backup.
 */
using CalteMex.Collections;
using CalteMex.Storage;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalteMex.FieldSessions;

/// <summary>
/// One field-collecting event, which may contain multiple excavation sites.
/// </summary>
public sealed class FieldCollectingSessionDefinition
{
    /// <summary>
    /// Every new instance gets a fresh GUID in "N" format (32 hex digits, no hyphens). When the
    /// JSON has an "id", deserialization overwrites it.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    [JsonPropertyName("name")]
    public string Name { get; set; } = "Field session";

    /// <summary>
    /// Load trims the status and turns a blank one back into "Planned".
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "Planned";

    /// <summary>
    /// Both dates default to today's local date at midnight. Load moves EndDate up to StartDate
    /// when it is an earlier calendar day.
    /// </summary>
    [JsonPropertyName("start_date")]
    public DateTime StartDate { get; set; } = DateTime.Today;

    [JsonPropertyName("end_date")]
    public DateTime EndDate { get; set; } = DateTime.Today;

    /// <summary>
    /// Load fills this from the legacy Participants string only when this list is empty, so a
    /// non-empty list always wins.
    /// </summary>
    [JsonPropertyName("participant_names")]
    public List<string> ParticipantNames { get; set; } = new();

    /// <summary>
    /// Site-visit record this session contributes to. Saved as a portable
    /// collection-relative path by the JSON storage layer.
    /// </summary>
    [JsonPropertyName("site_record_path")]
    public string? SiteRecordPath { get; set; }

    /// <summary>Optional human-readable site name, mostly for portable handoff/debugging.</summary>
    [JsonPropertyName("site_display_name")]
    public string? SiteDisplayName { get; set; }

    /// <summary>Optional site-provenance identifier for the same project.</summary>
    [JsonPropertyName("site_record_unique_id")]
    public string? SiteRecordUniqueId { get; set; }

    [JsonPropertyName("collector")]
    public string? Collector { get; set; }

    [JsonPropertyName("collection_method")]
    public string? CollectionMethod { get; set; }

    [JsonPropertyName("legal_status")]
    public string? LegalStatus { get; set; }

    /// <summary>
    /// Semicolon-delimited legacy participant cache. The editable structured
    /// list is <see cref="ParticipantNames"/>.
    /// </summary>
    [JsonPropertyName("participants")]
    public string? Participants { get; set; }

    /// <summary>Legacy free-text weather field retained for older JSON.</summary>
    [JsonPropertyName("weather")]
    public string? Weather { get; set; }

    [JsonPropertyName("weather_condition")]
    public string? WeatherCondition { get; set; }

    [JsonPropertyName("temperature_c")]
    public decimal? TemperatureC { get; set; }

    [JsonPropertyName("ground_condition")]
    public string? GroundCondition { get; set; }

    [JsonPropertyName("recent_rain")]
    public bool RecentRain { get; set; }

    [JsonPropertyName("latitude")]
    public string? Latitude { get; set; }

    [JsonPropertyName("longitude")]
    public string? Longitude { get; set; }

    [JsonPropertyName("precision_m")]
    public string? PrecisionM { get; set; }

    /// <summary>
    /// Load does not normalize the session-level datum; it only restores blank station datums.
    /// </summary>
    [JsonPropertyName("datum")]
    public string Datum { get; set; } = "WGS84";

    [JsonPropertyName("field_notes")]
    public string? FieldNotes { get; set; }

    /// <summary>
    /// Station ids are matched case-insensitively against DefaultStationId during Load.
    /// </summary>
    [JsonPropertyName("stations")]
    public List<FieldStationDefinition> Stations { get; set; } = new();

    [JsonPropertyName("default_station_id")]
    public string? DefaultStationId { get; set; }

    /// <summary>
    /// Load replaces a null numbering block, restores a blank pattern, clamps Digits and raises
    /// NextNumber to at least 1.
    /// </summary>
    [JsonPropertyName("field_numbering")]
    public FieldNumberingDefinition FieldNumbering { get; set; } = new();

    [JsonPropertyName("media")]
    public List<FieldSessionMediaItem> Media { get; set; } = new();

    /// <summary>
    /// Automatically make the linked site-visit record match the session's
    /// date range and first field participant. This keeps multi-excavation
    /// events honest without forcing users to maintain two records by hand.
    /// </summary>
    [JsonPropertyName("auto_sync_site_visit")]
    public bool AutoSyncSiteVisit { get; set; } = true;

    [JsonPropertyName("site_visit_synced_utc")]
    public DateTime? SiteVisitSyncedUtc { get; set; }

    [JsonPropertyName("specimens")]
    public List<FieldSessionSpecimenLink> Specimens { get; set; } = new();

    /// <summary>
    /// These timestamps are taken at construction; values present in the JSON replace them on load.
    /// </summary>
    [JsonPropertyName("created_utc")]
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("modified_utc")]
    public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Anything that formats a session as text gets just its name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>One excavation/locality inside a field-collecting session.</summary>
public sealed class FieldStationDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Load trims the code and turns a blank one back into "A".
    /// </summary>
    [JsonPropertyName("code")]
    public string Code { get; set; } = "A";

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("latitude")]
    public string? Latitude { get; set; }

    [JsonPropertyName("longitude")]
    public string? Longitude { get; set; }

    [JsonPropertyName("precision_m")]
    public string? PrecisionM { get; set; }

    [JsonPropertyName("elevation_m")]
    public string? ElevationM { get; set; }

    [JsonPropertyName("datum")]
    public string Datum { get; set; } = "WGS84";

    [JsonPropertyName("group")]
    public string? Group { get; set; }

    [JsonPropertyName("formation")]
    public string? Formation { get; set; }

    [JsonPropertyName("member")]
    public string? Member { get; set; }

    [JsonPropertyName("bed")]
    public string? Bed { get; set; }

    [JsonPropertyName("stratigraphic_section_id")]
    public string? StratigraphicSectionId { get; set; }

    [JsonPropertyName("stratigraphic_formation_id")]
    public string? StratigraphicFormationId { get; set; }

    [JsonPropertyName("stratigraphic_member_id")]
    public string? StratigraphicMemberId { get; set; }

    [JsonPropertyName("stratigraphic_bed_id")]
    public string? StratigraphicBedId { get; set; }

    [JsonPropertyName("stratigraphic_horizon_id")]
    public string? StratigraphicHorizonId { get; set; }

    [JsonPropertyName("stratigraphic_section_name")]
    public string? StratigraphicSectionName { get; set; }

    [JsonPropertyName("stratigraphic_horizon_name")]
    public string? StratigraphicHorizonName { get; set; }

    [JsonPropertyName("position_above_bed_base_m")]
    public decimal? PositionAboveBedBaseM { get; set; }

    /// <summary>
    /// This is computed and not serialized. It is true only when both the section id and the bed id
    /// are non-blank; the formation, member and horizon ids are not considered.
    /// </summary>
    [JsonIgnore]
    public bool HasMeasuredStratigraphicLink =>
        !string.IsNullOrWhiteSpace(StratigraphicSectionId) &&
        !string.IsNullOrWhiteSpace(StratigraphicBedId);

    [JsonPropertyName("depositional_environment")]
    public string? DepositionalEnvironment { get; set; }

    [JsonPropertyName("lithology")]
    public string? Lithology { get; set; }

    [JsonPropertyName("lithology_certainty")]
    public string? LithologyCertainty { get; set; }

    [JsonPropertyName("period")]
    public string? Period { get; set; }

    [JsonPropertyName("epoch")]
    public string? Epoch { get; set; }

    [JsonPropertyName("stage")]
    public string? Stage { get; set; }

    [JsonPropertyName("regional_stage")]
    public string? RegionalStage { get; set; }

    [JsonPropertyName("stratigraphic_age_certainty")]
    public string? StratigraphicAgeCertainty { get; set; }

    [JsonPropertyName("stratigraphic_position")]
    public string? StratigraphicPosition { get; set; }

    [JsonPropertyName("collection_context")]
    public string? CollectionContext { get; set; }

    [JsonPropertyName("exposure_type")]
    public string? ExposureType { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    /// <summary>
    /// For example, Code "B" with Name "Quarry" gives "B — Quarry", and a blank Name gives just
    /// "B". This property has no JsonIgnore, so the serializer writes it under its C# name; it has
    /// no setter and is not read back.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Code : Code + " — " + Name;

    public override string ToString() => DisplayName;
}

/// <summary>Pattern that creates every specimen/bag number for the event.</summary>
public sealed class FieldNumberingDefinition
{
    [JsonPropertyName("prefix")]
    public string? Prefix { get; set; }

    /// <summary>
    /// Load restores this exact default whenever the stored pattern is blank, and trims it
    /// otherwise.
    /// </summary>
    [JsonPropertyName("pattern")]
    public string Pattern { get; set; } = "{Prefix}-{Station}-{000}";

    [JsonPropertyName("next_number")]
    public int NextNumber { get; set; } = 1;

    /// <summary>
    /// During Load, zero or negative becomes 3, then the value is clamped to 1..8. For example, 12
    /// becomes 8, -2 becomes 3 and 5 stays 5.
    /// </summary>
    [JsonPropertyName("digits")]
    public int Digits { get; set; } = 3;
}

/// <summary>Field photo/media attachment.</summary>
public sealed class FieldSessionMediaItem
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// This is one of the path fields that may be rewritten by the portable-path services on load
    /// and save.
    /// </summary>
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    [JsonPropertyName("station_id")]
    public string? StationId { get; set; }

    [JsonPropertyName("specimen_record_unique_id")]
    public string? SpecimenRecordUniqueId { get; set; }

    [JsonPropertyName("media_type")]
    public string MediaType { get; set; } = "Photo";

    /// <summary>
    /// The default marks media as attached to the whole session; StationId and
    /// SpecimenRecordUniqueId are optional narrower links.
    /// </summary>
    [JsonPropertyName("scope")]
    public string Scope { get; set; } = "Session";

    [JsonPropertyName("caption")]
    public string? Caption { get; set; }

    [JsonPropertyName("photographer")]
    public string? Photographer { get; set; }

    [JsonPropertyName("captured_date")]
    public DateTime? CapturedDate { get; set; }

    [JsonPropertyName("added_utc")]
    public DateTime AddedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Links one specimen record to a session. RecordPath is the only non-nullable string and defaults
/// to empty.
/// </summary>
public sealed class FieldSessionSpecimenLink
{
    [JsonPropertyName("inventory_number")]
    public string? InventoryNumber { get; set; }

    [JsonPropertyName("record_unique_id")]
    public string? RecordUniqueId { get; set; }

    [JsonPropertyName("record_path")]
    public string RecordPath { get; set; } = string.Empty;

    [JsonPropertyName("field_number")]
    public string? FieldNumber { get; set; }

    [JsonPropertyName("field_note")]
    public string? FieldNote { get; set; }

    [JsonPropertyName("station_id")]
    public string? StationId { get; set; }

    [JsonPropertyName("bag_number")]
    public string? BagNumber { get; set; }

    [JsonPropertyName("lot_number")]
    public string? LotNumber { get; set; }

    [JsonPropertyName("linked_utc")]
    public DateTime LinkedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Everything needed to create one specimen/lot from a field-collecting session.
/// The UI supplies the specimen's normal inventory fields; this model contributes
/// both the generated numbering and optional field/station metadata.
/// </summary>
public sealed class FieldSpecimenCreationRequest
{
    /// <summary>
    /// All members are init-only, so a request cannot change after it is built.
    /// </summary>
    public string InventoryNumber { get; init; } = string.Empty;
    public string? FieldNumber { get; init; }
    public string? Note { get; init; }
    public string? StationId { get; init; }
    public string? BagNumber { get; init; }
    public string? LotNumber { get; init; }
}

/// <summary>Controls how much field intelligence can overwrite a specimen form.</summary>
public sealed class FieldSessionApplyOptions
{
    /// <summary>
    /// Each flag defaults to true, so a default instance applies acquisition, GPS and geology data
    /// but fills only empty fields.
    /// </summary>
    public bool Acquisition { get; init; } = true;
    public bool Gps { get; init; } = true;
    public bool Geology { get; init; } = true;
    public bool FillEmptyOnly { get; init; } = true;
}

/// <summary>
/// Root of the stored document: a single "sessions" array.
/// </summary>
public sealed class FieldCollectingSessionsFile
{
    [JsonPropertyName("sessions")]
    public List<FieldCollectingSessionDefinition> Sessions { get; set; } = new();
}

/// <summary>
/// Loads and saves all field-collecting sessions as one JSON document.
/// </summary>
public static class FieldCollectingSessionsStore
{
    /// <summary>
    /// One shared options instance is reused for every call. The null naming policy leaves
    /// unattributed names as declared, although every serialized model property here carries an
    /// explicit JsonPropertyName.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };

    /// <summary>
    /// Throws when there is no active collection paths object or when it has no field-session file,
    /// so callers that pass no path need an open collection.
    /// </summary>
    public static string DefaultPath => CollectionDataPathProvider.Paths?.FieldSessionsFile
        ?? throw new InvalidOperationException("No active collection is available for field-session data.");

    public static FieldCollectingSessionsFile Load(string? path = null)
    {
        path ??= DefaultPath;
        // A relative path is resolved against the process's current directory.
        path = Path.GetFullPath(path);
        // When the shared store yields no text, the caller gets an empty session set instead of an
        // exception.
        if (!SharedJsonFileStore.TryReadText(path, out string json, trackVersion: true))
        {
            return new FieldCollectingSessionsFile();
        }

        // Guards against a null out value before the path rewrite.
        json ??= string.Empty;
        // Paths must become runtime paths before deserializing, because the typed objects only
        // ever see the resolved form.
        json = PortableFilePathService.ResolveJsonPathsForRuntime(json, path);
        // Deserialize returns null for a JSON literal null, which falls back to an empty set.
        // Malformed JSON raises a JsonException that is not caught here.
        FieldCollectingSessionsFile data = JsonSerializer.Deserialize<FieldCollectingSessionsFile>(json, JsonOptions)
            ?? new FieldCollectingSessionsFile();

        // An explicit "sessions": null in the file would otherwise leave a null list behind the
        // default initializer.
        data.Sessions ??= new List<FieldCollectingSessionDefinition>();
        foreach (FieldCollectingSessionDefinition session in data.Sessions)
        {
            session.Name = string.IsNullOrWhiteSpace(session.Name) ? "Field session" : session.Name.Trim();
            session.Status = string.IsNullOrWhiteSpace(session.Status) ? "Planned" : session.Status.Trim();
            // Explicit JSON nulls override the initializers, so each collection is re-created here
            // to spare callers from null checks.
            session.Specimens ??= new List<FieldSessionSpecimenLink>();
            session.Stations ??= new List<FieldStationDefinition>();
            session.Media ??= new List<FieldSessionMediaItem>();
            session.ParticipantNames ??= new List<string>();
            session.FieldNumbering ??= new FieldNumberingDefinition();
            session.FieldNumbering.Pattern = string.IsNullOrWhiteSpace(session.FieldNumbering.Pattern)
                ? "{Prefix}-{Station}-{000}" : session.FieldNumbering.Pattern.Trim();
            session.FieldNumbering.Digits = Math.Clamp(session.FieldNumbering.Digits <= 0 ? 3 : session.FieldNumbering.Digits, 1, 8);
            session.FieldNumbering.NextNumber = Math.Max(1, session.FieldNumbering.NextNumber);
            // Splits on both semicolons and commas, drops empty entries and removes
            // case-insensitive duplicates, keeping the first spelling. For example, "A; b, B"
            // becomes ["A", "b"].
            if (session.ParticipantNames.Count == 0 && !string.IsNullOrWhiteSpace(session.Participants))
            {
                session.ParticipantNames = session.Participants
                    .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(static name => name.Trim())
                    .Where(static name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            }
            // The legacy Weather value is copied, not moved, so older JSON keeps its field.
            if (string.IsNullOrWhiteSpace(session.WeatherCondition) && !string.IsNullOrWhiteSpace(session.Weather))
            {
                session.WeatherCondition = session.Weather.Trim();
            }
            foreach (FieldStationDefinition station in session.Stations)
            {
                // Stations without an id get one, so DefaultStationId, media and specimen links
                // have something to point at.
                if (string.IsNullOrWhiteSpace(station.Id))
                {
                    station.Id = Guid.NewGuid().ToString("N");
                }

                station.Code = string.IsNullOrWhiteSpace(station.Code) ? "A" : station.Code.Trim();
                station.Datum = string.IsNullOrWhiteSpace(station.Datum) ? "WGS84" : station.Datum.Trim();
            }
            // This check runs only when a default is set: a blank default stays blank. A stale id
            // is replaced by the first station's id, or by null if there are no stations.
            if (!string.IsNullOrWhiteSpace(session.DefaultStationId) &&
                !session.Stations.Any(station => string.Equals(station.Id, session.DefaultStationId, StringComparison.OrdinalIgnoreCase)))
            {
                session.DefaultStationId = session.Stations.FirstOrDefault()?.Id;
            }
            // Only calendar dates are compared. A start at 15:00 and an end at 09:00 on the same
            // day are left as they are.
            if (session.EndDate.Date < session.StartDate.Date)
            {
                session.EndDate = session.StartDate;
            }
        }

        return data;
    }

    /// <summary>
    /// Mirrors Load: serialize, convert paths to portable form, then write.
    /// </summary>
    public static void Save(FieldCollectingSessionsFile data, string? path = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        // The guard runs before any path handling or disk work.
        CalteMex.Licensing.CollectionMutationGuard.Demand("change field-session records");
        path ??= DefaultPath;
        path = Path.GetFullPath(path);
        // GetDirectoryName returns null for a root path, which is rejected here.
        string? directory = Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("The field-session data folder is invalid.");
        }

        // Does nothing when the folder already exists.
        Directory.CreateDirectory(directory);
        string json = JsonSerializer.Serialize(data, JsonOptions);
        // This is the inverse of the runtime resolution in Load, so files stay portable between
        // machines.
        json = PortableFilePathService.NormalizeJsonPathsForStorage(json, path, true);
        SharedJsonFileStore.WriteJsonText(path, json, safeWrite: true, backupExisting: true);
    }
}
