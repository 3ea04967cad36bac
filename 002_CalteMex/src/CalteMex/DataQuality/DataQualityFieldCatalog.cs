using System.Text.Json;
using PhoneScanner;

namespace CalteMex.DataQuality;

/// <summary>
/// The fields a rule can test. Fields with JSON paths are read from the specimen record (the first
/// path with text wins); fields without paths are filled by <see cref="DataQualityCrossSystemResolver"/>.
/// </summary>
public static class DataQualityFieldCatalog
{
    private const string Sc = "taxonomy_and_identification.scientific_classification.";
    private const string Age = "geology_and_context.geological_age.";
    private const string Litho = "geology_and_context.lithostratigraphy.";
    private const string Position = "geology_and_context.stratigraphic_position.";
    private const string Tracking = "location_tracking.";
    private const string Matrix = "physical_description.matrix_description_2.";

    private static readonly DataQualityFieldDefinition[] Fields =
    {
        new("Record.InventoryNumber", "Inventory number", "Record", DataQualityFieldType.Text, "record_identity.inventory_number", "record_identity.primary_id"),
        new("Record.UniqueId", "Unique ID", "Record", DataQualityFieldType.Text, "record_identity.unique_id"),

        new("Taxonomy.Kingdom", "Kingdom", "Taxonomy", DataQualityFieldType.Text, Sc + "kingdom"),
        new("Taxonomy.Phylum", "Phylum", "Taxonomy", DataQualityFieldType.Text, Sc + "phylum"),
        new("Taxonomy.Class", "Class", "Taxonomy", DataQualityFieldType.Text, Sc + "class"),
        new("Taxonomy.Order", "Order", "Taxonomy", DataQualityFieldType.Text, Sc + "order"),
        new("Taxonomy.Family", "Family", "Taxonomy", DataQualityFieldType.Text, Sc + "family"),
        new("Taxonomy.Genus", "Genus", "Taxonomy", DataQualityFieldType.Text, Sc + "genus"),
        new("Taxonomy.Species", "Species", "Taxonomy", DataQualityFieldType.Text, Sc + "species"),

        new("Geology.Era", "Era", "Geology", DataQualityFieldType.Text, Age + "era"),
        new("Geology.Period", "Geological period", "Geology", DataQualityFieldType.Text, Age + "period"),
        new("Geology.Epoch", "Epoch", "Geology", DataQualityFieldType.Text, Age + "epoch"),
        new("Geology.Stage", "Stage", "Geology", DataQualityFieldType.Text, Age + "stage"),
        new("Geology.AgeMinimum", "Minimum age (Ma)", "Geology", DataQualityFieldType.Number, Age + "age_minimum"),
        new("Geology.AgeMaximum", "Maximum age (Ma)", "Geology", DataQualityFieldType.Number, Age + "age_maximum"),
        new("Geology.Formation", "Formation", "Geology", DataQualityFieldType.Text, Litho + "formation", "geology_and_context.formation"),
        new("Geology.Member", "Member", "Geology", DataQualityFieldType.Text, Litho + "member"),

        new("Provenance.Country", "Country", "Provenance", DataQualityFieldType.Text, "provenance.country"),
        new("Provenance.Locality", "Locality", "Provenance", DataQualityFieldType.Text, "provenance.locality", Litho + "locality"),
        new("Provenance.SiteCode", "Site code", "Provenance", DataQualityFieldType.Text, "provenance.site_code", "ai_extensions.decoded_filename_fields.site_code"),
        new("Provenance.Collector", "Collector", "Provenance", DataQualityFieldType.Text, "provenance.acquisition_details.collector", "administration_and_value.acquisition.collector"),
        new("Provenance.AcquisitionDate", "Acquisition / collection date", "Provenance", DataQualityFieldType.Date, "provenance.acquisition_details.date", "administration_and_value.acquisition.date"),

        new("Value.EstimatedAmount", "Estimated amount", "Administration", DataQualityFieldType.Number, "administration_and_value.estimated_monetary_value.amount"),
        new("Value.AssessmentDate", "Assessment date", "Administration", DataQualityFieldType.Date, "administration_and_value.estimated_monetary_value.Assessment_Date"),

        new("Physical.MatrixWidth", "Matrix width", "Physical", DataQualityFieldType.Number, Matrix + "matrix_width"),
        new("Physical.MatrixLength", "Matrix length", "Physical", DataQualityFieldType.Number, Matrix + "matrix_length"),
        new("Physical.MatrixThickness", "Matrix thickness", "Physical", DataQualityFieldType.Number, Matrix + "matrix_thickness"),
        new("Physical.MatrixWeight", "Matrix weight", "Physical", DataQualityFieldType.Number, Matrix + "weight"),
        new("Physical.TransportWeightKg", "Transport weight (kg)", "Physical", DataQualityFieldType.Number, "conservation_and_storage.handling_and_transport.weight_in_kilo"),

        new("Assets.PrimaryImageReference", "Primary image", "Images", DataQualityFieldType.Text, "source_and_assets.images.extracted_file", "source_and_assets.image.extracted_file"),

        new("Location.HomeLocationId", "Home location", "Location", DataQualityFieldType.Text, Tracking + "home_location_id"),
        new("Location.CurrentLocationId", "Current location", "Location", DataQualityFieldType.Text, Tracking + "current_location_id"),
        new("Location.ActiveLoanId", "Active loan", "Location", DataQualityFieldType.Text, Tracking + "active_loan_id"),
        new("Location.CurrentReferenceStatus", "Current location reference status", "Cross-system / Location"),
        new("Location.HomeReferenceStatus", "Home location reference status", "Cross-system / Location"),

        new("Loan.Exists", "Loan exists", "Cross-system / Loan", DataQualityFieldType.Boolean),
        new("Loan.Status", "Loan status", "Cross-system / Loan"),
        new("Loan.ContainsSpecimen", "Loan lists this specimen", "Cross-system / Loan", DataQualityFieldType.Boolean),
        new("Loan.Destination", "Loan destination", "Cross-system / Loan"),
        new("Loan.DestinationMatchesCurrentLocation", "Loan destination matches current location", "Cross-system / Loan", DataQualityFieldType.Boolean),
        new("Loan.ResponsiblePerson", "Loan responsible person", "Cross-system / Loan"),
        new("Loan.SentDate", "Loan sent date", "Cross-system / Loan", DataQualityFieldType.Date),
        new("Loan.ExpectedReturnDate", "Loan expected return date", "Cross-system / Loan", DataQualityFieldType.Date),
        new("Loan.ReturnedDate", "Loan returned date", "Cross-system / Loan", DataQualityFieldType.Date),

        new("Structure.ParentUniqueId", "Parent specimen ID", "Structure", DataQualityFieldType.Text, "specimen_structure.parent_specimen_unique_id"),
        new("Structure.RelationshipToParent", "Relationship to parent", "Structure", DataQualityFieldType.Text, "specimen_structure.relationship_to_parent"),
        new("Structure.ParentExists", "Parent specimen exists", "Cross-system / Structure", DataQualityFieldType.Boolean),
        new("Structure.ParentInventoryNumber", "Parent inventory number", "Cross-system / Structure"),
        new("Structure.HasChildren", "Has sub-specimens", "Cross-system / Structure", DataQualityFieldType.Boolean),

        new("Stratigraphy.SiteRecordId", "Site record", "Stratigraphy", DataQualityFieldType.Text, Position + "site_record_id"),
        new("Stratigraphy.SiteRelativePath", "Site record path", "Stratigraphy", DataQualityFieldType.Text, Position + "site_relative_path"),
        new("Stratigraphy.SectionId", "Section", "Stratigraphy", DataQualityFieldType.Text, Position + "section_id"),
        new("Stratigraphy.BedId", "Bed", "Stratigraphy", DataQualityFieldType.Text, Position + "bed_id"),
        new("Stratigraphy.PositionAboveBedBase", "Position above bed base (m)", "Stratigraphy", DataQualityFieldType.Number, Position + "position_above_bed_base_m"),
        new("Stratigraphy.ReferenceStatus", "Section reference status", "Cross-system / Stratigraphy"),
        new("Stratigraphy.FormationMatchesSpecimen", "Section formation matches specimen", "Cross-system / Stratigraphy", DataQualityFieldType.Boolean),
        new("Stratigraphy.MemberMatchesSpecimen", "Section member matches specimen", "Cross-system / Stratigraphy", DataQualityFieldType.Boolean),
        new("Stratigraphy.PositionWithinBed", "Position lies within the bed", "Cross-system / Stratigraphy", DataQualityFieldType.Boolean),

        new("Inventory.HasHistory", "Has inventory history", "Cross-system / Inventory", DataQualityFieldType.Boolean),
        new("Inventory.HasOpenException", "Has open inventory exception", "Cross-system / Inventory", DataQualityFieldType.Boolean),
        new("Inventory.LastVerifiedAt", "Last verified in inventory", "Cross-system / Inventory", DataQualityFieldType.Date)
    };

    private static readonly Dictionary<string, DataQualityFieldDefinition> ById =
        Fields.ToDictionary(field => field.Id, StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyList<DataQualityFieldDefinition> All => Fields;

    public static bool TryGet(string? fieldId, out DataQualityFieldDefinition definition)
        => ById.TryGetValue((fieldId ?? string.Empty).Trim(), out definition!);

    /// <summary>Returns the first non-blank trimmed value among the field's paths, or empty.</summary>
    public static string GetValue(JsonElement root, string fieldId)
    {
        if (!TryGet(fieldId, out var definition))
            return string.Empty;

        foreach (string path in definition.JsonPaths)
        {
            if (TryReadPath(root, path, out JsonElement value))
            {
                string text = ReadText(value);
                if (!string.IsNullOrWhiteSpace(text))
                    return text.Trim();
            }
        }

        return string.Empty;
    }

    private static bool TryReadPath(JsonElement root, string path, out JsonElement value)
    {
        value = root;
        foreach (string segment in path.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (value.ValueKind == JsonValueKind.Array)
            {
                // In an array the item marked is_default wins, else the first item with the segment.
                bool found = false;
                JsonElement first = default;
                foreach (JsonElement item in value.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object || !JsonFieldReader.TryGetPropertyIgnoreCase(item, segment, out JsonElement candidate))
                        continue;
                    if (!found)
                    {
                        first = candidate;
                        found = true;
                    }
                    if (JsonFieldReader.TryGetPropertyIgnoreCase(item, "is_default", out JsonElement isDefault) && isDefault.ValueKind == JsonValueKind.True)
                    {
                        first = candidate;
                        break;
                    }
                }

                if (!found)
                    return false;
                value = first;
            }
            else if (value.ValueKind != JsonValueKind.Object || !JsonFieldReader.TryGetPropertyIgnoreCase(value, segment, out JsonElement child))
            {
                return false;
            }
            else
            {
                value = child;
            }
        }

        return true;
    }

    private static string ReadText(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? string.Empty,
        JsonValueKind.Number => value.GetRawText(),
        JsonValueKind.True => "Yes",
        JsonValueKind.False => "No",
        JsonValueKind.Object => FirstObjectText(value),
        _ => string.Empty
    };

    private static string FirstObjectText(JsonElement value)
    {
        foreach (string name in new[] { "value", "name", "label", "text" })
        {
            if (JsonFieldReader.TryGetPropertyIgnoreCase(value, name, out JsonElement item))
            {
                string text = ReadText(item);
                if (!string.IsNullOrWhiteSpace(text))
                    return text;
            }
        }

        return string.Empty;
    }
}
