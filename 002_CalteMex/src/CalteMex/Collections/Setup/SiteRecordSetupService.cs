/*
 * Builds and repairs site records as System.Text.Json node trees. CreateEmptySiteRecordJson,
 * PrepareClonedSiteJson and UpdateExistingSiteJson each pass their object first through
 * NormalizeSiteRecordShape, which adds missing sections and turns plain values into {Id, Label}
 * objects. They then pass it through ApplySelections, which writes the SiteSetupDefinition values
 * on top. Both steps end by syncing provenance.site_reference with the identity. The read methods
 * pull profile names and PBDB settings back out of a record, and NormalizeDatasetContextValue also
 * sanitizes site file names.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalteMex.Pbdb.Profiles;

namespace CalteMex.Collections.Setup;

public sealed class SiteRecordSetupService
{
    /// <summary>
    /// Every method that returns JSON uses these options, so all output is indented the same way.
    /// </summary>
    private static readonly JsonSerializerOptions IndentedJson = new()
    {
        WriteIndented = true
    };

    public string CreateEmptySiteRecordJson(SiteSetupDefinition options)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (string.IsNullOrWhiteSpace(options.SiteName))
            throw new InvalidOperationException("Site name is required.");

        var siteName = options.SiteName.Trim();
        var profiles = options.Profiles;
        // Each location field left null becomes {"Id": null, "Label": ""} through
        // CreateDatasetContextValue.
        var location = options.Location ?? new SiteLocationSetup();

        // The full skeleton is written here so a new record has every section. The unique_id set
        // below is replaced again by ApplySelections, because creatingNewRecord is true.
        var obj = new JsonObject
        {
            ["record_identity"] = new JsonObject
            {
                ["record_title"] = "🗺️ FOSSIL SITE RECORD",
                ["designation"] = siteName,
                ["inventory_number"] = siteName,
                ["summary_display_label_short"] = siteName,
                ["dropdown_profile"] = profiles.DropdownProfile,
                ["geology_profile"] = profiles.GeologyProfile,
                ["taxonomy_profile"] = profiles.TaxonomyProfile,
                ["unique_id"] = Guid.NewGuid().ToString()
            },

            ["source_and_assets"] = new JsonObject
            {
                ["source"] = new JsonObject
                {
                    ["file_name"] = NormalizeDatasetContextValue(siteName)
                }
            },

            ["geology_and_context"] = new JsonObject
            {
                ["lithostratigraphy"] = new JsonObject
                {
                    ["group"] = CreateDatasetContextValue(null),

                    ["formation"] = CreateDatasetContextValue(
                        options.FormationName,
                        null),

                    ["member"] = CreateDatasetContextValue(null),

                    ["bed"] = CreateDatasetContextValue(null),

                    ["depositional_environment"] = CreateDatasetContextValue(null),

                    ["region"] = CreateDatasetContextValue(null),
                    ["locality"] = CreateDatasetContextValue(null)
                },

                ["geological_age"] = new JsonObject
                {
                    ["eon"] = CreateDatasetContextValue(null),
                    ["era"] = CreateDatasetContextValue(null),
                    ["period"] = CreateDatasetContextValue(null),
                    ["epoch"] = CreateDatasetContextValue(null),
                    ["stage"] = CreateDatasetContextValue(null),
                    ["regional_stage"] = CreateDatasetContextValue(null),
                    ["stratigraphic_age_certainty"] = CreateDatasetContextValue(null),
                    ["age_minimum"] = null,
                    ["age_maximum"] = null
                },

                ["observed_lithology"] = new JsonObject
                {
                    ["lithology"] = CreateDatasetContextValue(null),
                    ["description"] = string.Empty,
                    ["interpretation"] = string.Empty,
                    ["certainty"] = CreateDatasetContextValue(null)
                },

                ["paleocoordinate"] = CreateDatasetContextValue(null),
                ["geological_references"] = new JsonArray()
            },

            ["provenance"] = new JsonObject
            {
                ["country"] = CreateDatasetContextValue(location.Country, null),

                ["province_state"] = CreateDatasetContextValue(
                    location.ProvinceState,
                    null),

                ["site_type"] = CreateDatasetContextValue(null),

                ["region"] = CreateDatasetContextValue(
                    location.Region,
                    null),

                ["locality"] = CreateDatasetContextValue(
                    location.Locality,
                    null),

                ["gps_coordinates"] = new JsonObject
                {
                    ["latitude"] = location.Latitude is not null
                        ? JsonValue.Create(location.Latitude.Value)
                        : null,

                    ["longitude"] = location.Longitude is not null
                        ? JsonValue.Create(location.Longitude.Value)
                        : null,

                    ["image"] = null
                }
            },

            ["administration_and_value"] = new JsonObject
            {
                ["catalogue_metadata"] = new JsonObject(),
                ["estimated_monetary_value"] = new JsonObject()
            },

            ["references_section"] = new JsonObject()
        };

        // On this freshly built tree, normalization only fills gaps. ApplySelections then writes
        // the options, including the PBDB setup, and refreshes provenance.site_reference.
        NormalizeSiteRecordShape(obj, siteName);
        ApplySelections(obj, options, creatingNewRecord: true);

        return obj.ToJsonString(IndentedJson);
    }

    public string PrepareClonedSiteJson(string sourceJson, SiteSetupDefinition options)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (string.IsNullOrWhiteSpace(options.SiteName))
            throw new InvalidOperationException("Site name is required.");

        JsonNode? node;

        // A parse failure surfaces as InvalidOperationException, with the parser error kept as the
        // inner exception.
        try
        {
            node = JsonNode.Parse(sourceJson);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("The source site JSON is invalid.", ex);
        }

        if (node is not JsonObject obj)
            throw new InvalidOperationException("The source site JSON does not contain a valid root object.");

        NormalizeSiteRecordShape(obj, options.SiteName.Trim());
        // Passing creatingNewRecord as true gives the clone a fresh unique_id. The clone therefore
        // shares neither identity nor site_reference.site_unique_id with the record it was copied
        // from.
        ApplySelections(obj, options, creatingNewRecord: true);

        return obj.ToJsonString(IndentedJson);
    }

    public string UpdateExistingSiteJson(string existingJson, SiteSetupDefinition options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Parse errors propagate from JsonNode.Parse unchanged; only a non-object root is turned
        // into InvalidOperationException.
        var node = JsonNode.Parse(existingJson) as JsonObject
            ?? throw new InvalidOperationException("The existing site JSON does not contain a valid root object.");

        // SiteName may be null here, in which case the stored name fields stay as they are.
        // Passing creatingNewRecord as false keeps the existing unique_id.
        NormalizeSiteRecordShape(node, options.SiteName?.Trim());
        ApplySelections(node, options, creatingNewRecord: false);

        return node.ToJsonString(IndentedJson);
    }

    /// <summary>
    /// Works on obj in place and keeps existing values, with two exceptions: record_title is always
    /// reset, and the name fields are overwritten when a non-blank siteName is given. Everything
    /// else is added only when it is absent or has the wrong shape. ReadProfileSelection also calls
    /// this, with no name.
    /// </summary>
    public void NormalizeSiteRecordShape(JsonObject obj, string? siteName = null)
    {
        ArgumentNullException.ThrowIfNull(obj);

        var normalizedName = (siteName ?? string.Empty).Trim();
        var identity = GetObject(obj, "record_identity");

        identity["record_title"] = "🗺️ FOSSIL SITE RECORD";

        if (!identity.ContainsKey("dropdown_profile"))
            identity["dropdown_profile"] = string.Empty;

        // A record without geology_profile takes the plain text of dropdown_profile, which the
        // step above guarantees exists.
        if (!identity.ContainsKey("geology_profile"))
            identity["geology_profile"] = ReadPlainSelection(identity["dropdown_profile"]) ?? string.Empty;

        if (!identity.ContainsKey("taxonomy_profile"))
            identity["taxonomy_profile"] = string.Empty;

        // The indexer gives null both for a missing key and for an explicit JSON null, so either
        // case gets a new GUID.
        if (!identity.ContainsKey("unique_id") || identity["unique_id"] is null)
            identity["unique_id"] = Guid.NewGuid().ToString();

        if (!string.IsNullOrWhiteSpace(normalizedName))
        {
            identity["designation"] = normalizedName;
            identity["inventory_number"] = normalizedName;
            identity["summary_display_label_short"] = normalizedName;
        }

        var source = GetObject(GetObject(obj, "source_and_assets"), "source");

        // file_name is filled only when it is missing or null, so a stored file name survives
        // normalization. ApplySelections is the step that overwrites it.
        if (source["file_name"] is null && !string.IsNullOrWhiteSpace(normalizedName))
            source["file_name"] = NormalizeDatasetContextValue(normalizedName);

        var geologyContext = GetObject(obj, "geology_and_context");

        var litho = GetObject(geologyContext, "lithostratigraphy");

        // Each of these entries ends up as an object with Id and Label. For example, the plain
        // string "Hell Creek" becomes {"Id": null, "Label": "Hell Creek"}.
        foreach (var key in new[]
        {
            "group",
            "formation",
            "member",
            "bed",
            "depositional_environment",
            "region",
            "locality"
        })
        {
            NormalizeDatasetObject(litho, key);
        }

        var geoAge = GetObject(geologyContext, "geological_age");

        foreach (var key in new[]
        {
            "eon",
            "era",
            "period",
            "epoch",
            "stage",
            "regional_stage",
            "stratigraphic_age_certainty"
        })
        {
            NormalizeDatasetObject(geoAge, key);
        }

        if (!geoAge.ContainsKey("age_minimum"))
            geoAge["age_minimum"] = null;

        if (!geoAge.ContainsKey("age_maximum"))
            geoAge["age_maximum"] = null;

        var lithology = GetObject(geologyContext, "observed_lithology");

        NormalizeDatasetObject(lithology, "lithology");
        NormalizeDatasetObject(lithology, "certainty");

        if (!lithology.ContainsKey("description"))
            lithology["description"] = string.Empty;

        if (!lithology.ContainsKey("interpretation"))
            lithology["interpretation"] = string.Empty;

        NormalizeDatasetObject(geologyContext, "paleocoordinate");

        // Any value that is not an array, including an object, is replaced by an empty array.
        if (geologyContext["geological_references"] is not JsonArray)
            geologyContext["geological_references"] = new JsonArray();

        var provenance = GetObject(obj, "provenance");

        foreach (var key in new[]
        {
            "country",
            "province_state",
            "site_type",
            "region",
            "locality"
        })
        {
            NormalizeDatasetObject(provenance, key);
        }

        var gps = GetObject(provenance, "gps_coordinates");

        if (!gps.ContainsKey("latitude"))
            gps["latitude"] = null;

        if (!gps.ContainsKey("longitude"))
            gps["longitude"] = null;

        if (!gps.ContainsKey("image"))
            gps["image"] = null;

        // Copies the current identity into provenance.site_reference. ApplySelections repeats this
        // after it changes the name or unique_id.
        EnsureSiteReferenceIdentity(obj);

        var administration = GetObject(obj, "administration_and_value");

        // The results are discarded. These calls only make sure the sections exist as objects,
        // replacing any non-object value with an empty one.
        GetObject(administration, "catalogue_metadata");

        GetObject(administration, "estimated_monetary_value");

        GetObject(obj, "references_section");
    }

    public string BuildSiteRecordFilePath(string sitesRoot, string siteName)
    {
        if (string.IsNullOrWhiteSpace(sitesRoot))
            throw new ArgumentException("A sites folder is required.", nameof(sitesRoot));

        // Invalid file-name characters become underscores, so "North/Pit" becomes "North_Pit" and
        // is joined to the absolute sites folder as "North_Pit.json". A name made only of dots or
        // spaces normalizes to empty and is rejected.
        var safeName = NormalizeSiteFileName(siteName);

        if (string.IsNullOrWhiteSpace(safeName))
            throw new ArgumentException("A site name is required.", nameof(siteName));

        return Path.Combine(Path.GetFullPath(sitesRoot), safeName + ".json");
    }

    public string NormalizeSiteFileName(string? siteName)
    {
        // NormalizeDatasetContextValue returns an empty string for null, so a null name yields "".
        return NormalizeDatasetContextValue(siteName!);
    }

    public SiteProfileSelection ReadProfileSelection(JsonObject siteRecord)
    {
        ArgumentNullException.ThrowIfNull(siteRecord);

        // This mutates the caller's record before the profiles are read: it adds any missing
        // sections and may add a unique_id.
        NormalizeSiteRecordShape(siteRecord);

        var identity = siteRecord["record_identity"] as JsonObject;

        var dropdown = ReadPlainSelection(identity?["dropdown_profile"]) ?? string.Empty;
        // The dropdown fallback applies only when geology_profile yields null, for example a JSON
        // null. An empty string stays empty.
        var geology = ReadPlainSelection(identity?["geology_profile"]) ?? dropdown;
        var taxonomy = ReadPlainSelection(identity?["taxonomy_profile"]) ?? string.Empty;

        return new SiteProfileSelection
        {
            DropdownProfile = dropdown,
            GeologyProfile = geology,
            TaxonomyProfile = taxonomy
        };
    }

    public PbdbProfileQuery? ReadPbdbProfileQuery(JsonObject siteRecord)
    {
        ArgumentNullException.ThrowIfNull(siteRecord);

        var profileSetup = siteRecord["profile_setup"] as JsonObject;
        var query = profileSetup?["pbdb_query"];

        if (query is null)
            return null;

        try
        {
            // A missing query and any deserialization failure both return null.
            return query.Deserialize<PbdbProfileQuery>();
        }
        catch
        {
            return null;
        }
    }

    public PbdbProfileGenerationOptions ReadPbdbGenerationOptions(JsonObject siteRecord)
    {
        ArgumentNullException.ThrowIfNull(siteRecord);

        var profileSetup = siteRecord["profile_setup"] as JsonObject;
        var generation = profileSetup?["pbdb_generation"];

        if (generation is null)
            return new PbdbProfileGenerationOptions();

        try
        {
            // Missing settings, a null deserialization result and unreadable settings all fall
            // back to a default-constructed options object.
            return generation.Deserialize<PbdbProfileGenerationOptions>()
                ?? new PbdbProfileGenerationOptions();
        }
        catch
        {
            return new PbdbProfileGenerationOptions();
        }
    }

    /// <summary>
    /// Writes the user's choices on top of a normalized record. The profiles are always overwritten
    /// with whatever the options hold. Name, formation and location fields are written only when
    /// non-blank, so a blank option keeps the stored value.
    /// </summary>
    private static void ApplySelections(
        JsonObject obj,
        SiteSetupDefinition options,
        bool creatingNewRecord)
    {
        var siteName = options.SiteName?.Trim() ?? string.Empty;

        var formationName =
            options.FormationName?.Trim()
            ?? string.Empty;

        var profiles = options.Profiles;

        var identity = GetObject(obj, "record_identity");

        if (!string.IsNullOrWhiteSpace(siteName))
        {
            identity["designation"] = siteName;
            identity["inventory_number"] = siteName;
            identity["summary_display_label_short"] = siteName;
        }

        identity["dropdown_profile"] = profiles.DropdownProfile;
        identity["geology_profile"] = profiles.GeologyProfile;
        identity["taxonomy_profile"] = profiles.TaxonomyProfile;

        // Only creation and cloning replace unique_id; an update keeps the record's identity.
        if (creatingNewRecord)
            identity["unique_id"] = Guid.NewGuid().ToString();

        if (!string.IsNullOrWhiteSpace(siteName))
        {
            var source = GetObject(GetObject(obj, "source_and_assets"), "source");

            // Unlike NormalizeSiteRecordShape, this overwrites file_name, so renaming a site
            // changes it too.
            source["file_name"] = NormalizeDatasetContextValue(siteName);
        }

        var lithostratigraphy = GetObject(
            GetObject(obj, "geology_and_context"),
            "lithostratigraphy");

        if (!string.IsNullOrWhiteSpace(formationName))
        {
            lithostratigraphy["formation"] = CreateDatasetContextValue(
                formationName,
                null);
        }

        var pbdbGeneration = options.PbdbGeneration
            ?? new PbdbProfileGenerationOptions();

        // profile_setup is touched only when a query exists or generation is enabled. If only
        // generation is enabled, an existing pbdb_query is left in place.
        if (options.PbdbProfileQuery is not null || pbdbGeneration.IsEnabled)
        {
            var setup = GetObject(obj, "profile_setup");

            if (options.PbdbProfileQuery is not null)
            {
                setup["pbdb_query"] = JsonSerializer.SerializeToNode(
                    options.PbdbProfileQuery.Clone());
            }

            setup["pbdb_generation"] = JsonSerializer.SerializeToNode(
                pbdbGeneration.Clone());
        }

        // EnsureSiteReferenceIdentity must run after the identity updates above. Run any earlier,
        // site_reference would keep the old name or unique_id.
        ApplyLocation(obj, options.Location);
        EnsureSiteReferenceIdentity(obj);
    }

    /// <summary>
    /// A null location leaves provenance unchanged. A blank field or missing coordinate never
    /// clears a stored value.
    /// </summary>
    private static void ApplyLocation(JsonObject obj, SiteLocationSetup? location)
    {
        if (location is null)
            return;

        var provenance = GetObject(obj, "provenance");

        SetDatasetContextValue(
            provenance,
            "country",
            location.Country);

        SetDatasetContextValue(
            provenance,
            "province_state",
            location.ProvinceState);

        SetDatasetContextValue(
            provenance,
            "region",
            location.Region);

        SetDatasetContextValue(
            provenance,
            "locality",
            location.Locality);

        var gps = GetObject(provenance, "gps_coordinates");

        if (location.Latitude is not null)
            gps["latitude"] = location.Latitude.Value;

        if (location.Longitude is not null)
            gps["longitude"] = location.Longitude.Value;
    }

    private static void EnsureSiteReferenceIdentity(JsonObject obj)
    {
        var identity = GetObject(obj, "record_identity");

        var siteUniqueId = ReadPlainSelection(identity["unique_id"]) ?? string.Empty;

        // designation is preferred, with inventory_number as the fallback. Both site_reference
        // entries are overwritten on every call.
        var siteName = ReadPlainSelection(identity["designation"])
            ?? ReadPlainSelection(identity["inventory_number"])
            ?? string.Empty;

        var provenance = GetObject(obj, "provenance");

        var siteReference = GetObject(provenance, "site_reference");

        siteReference["site_unique_id"] = siteUniqueId;
        siteReference["site_name"] = siteName;
    }

    private static void SetDatasetContextValue(
        JsonObject parent,
        string propertyName,
        string? value)
    {
        // Blank input is ignored, so an empty form field cannot erase an existing value.
        if (string.IsNullOrWhiteSpace(value))
            return;

        parent[propertyName] = CreateDatasetContextValue(value!, null);
    }

    /// <summary>
    /// For example, label " Hell Creek " with a null id gives {"Id": null, "Label": "Hell Creek"};
    /// a null label gives an empty Label.
    /// </summary>
    private static JsonObject CreateDatasetContextValue(string? label, string? id = null)
    {
        return new JsonObject
        {
            ["Id"] = string.IsNullOrWhiteSpace(id) ? null : id.Trim(),
            ["Label"] = label?.Trim() ?? string.Empty
        };
    }

    /// <summary>
    /// A missing property, or one holding a non-object value such as a string, is replaced by a new
    /// empty object attached to the parent. Writes to the returned object therefore land in the
    /// tree.
    /// </summary>
    private static JsonObject GetObject(JsonObject parent, string propertyName)
    {
        if (parent[propertyName] is JsonObject existing)
            return existing;

        var created = new JsonObject();
        parent[propertyName] = created;
        return created;
    }

    private static void NormalizeDatasetObject(JsonObject parent, string propertyName)
    {
        if (parent[propertyName] is JsonObject existing)
        {
            // Either casing counts as present, so a record that uses "id" and "label" does not get
            // a duplicate "Id" and "Label" pair.
            if (!existing.ContainsKey("Id") && !existing.ContainsKey("id"))
                existing["Id"] = null;

            if (!existing.ContainsKey("Label") && !existing.ContainsKey("label"))
                existing["Label"] = string.Empty;

            return;
        }

        // Non-object values are converted. The string "Jurassic" becomes {"Id": null, "Label":
        // "Jurassic"}, the number 5 gets Label "5", and a missing property gets an empty Label.
        var resolved = ReadPlainSelection(parent[propertyName]);
        parent[propertyName] = CreateDatasetContextValue(resolved, null);
    }

    private static string? ReadPlainSelection(JsonNode? node)
    {
        if (node is null)
            return null;

        if (node is JsonValue value)
        {
            try
            {
                return value.GetValue<string>();
            }
            catch
            {
                // Non-string values such as 42 or true fail GetValue<string> and fall back to
                // their JSON text, "42" or "true".
                return value.ToJsonString().Trim('"');
            }
        }

        if (node is JsonObject objectNode)
        {
            // Keys are tried in this order and the first non-blank result wins, so Label beats Id.
            // Lookups recurse, so nested objects resolve as well. Arrays match no branch and give
            // null.
            foreach (var key in new[] { "Label", "label", "Name", "name", "Value", "value", "Id", "id" })
            {
                var resolved = ReadPlainSelection(objectNode[key]);
                if (!string.IsNullOrWhiteSpace(resolved))
                    return resolved;
            }

            // A "Fields" object is checked last, and only for its label.
            if (objectNode["Fields"] is JsonObject fields)
            {
                var label = ReadPlainSelection(fields["Label"]) ?? ReadPlainSelection(fields["label"]);

                if (!string.IsNullOrWhiteSpace(label))
                    return label;
            }
        }

        return null;
    }

    private static string NormalizeDatasetContextValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var invalid = Path.GetInvalidFileNameChars();
        var builder = new StringBuilder(value.Length);

        // Characters in Path.GetInvalidFileNameChars become underscores. That set differs by
        // platform, so the same name can normalize differently on Windows and Linux.
        foreach (var ch in value.Trim())
        {
            builder.Append(invalid.Contains(ch) ? '_' : ch);
        }

        // For example, "  Pit  A. " trims to "Pit  A.", loses the trailing dot to become "Pit  A",
        // and the loop below collapses it to "Pit A".
        var normalized = builder
            .ToString()
            .Trim()
            .Trim('.', ' ');

        // Each pass halves runs of spaces, so four spaces become two and then one.
        while (normalized.Contains("  ", StringComparison.Ordinal))
        {
            normalized = normalized.Replace("  ", " ", StringComparison.Ordinal);
        }

        return normalized;
    }
}
