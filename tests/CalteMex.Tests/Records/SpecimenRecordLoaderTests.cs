/*
 * Loads specimen records from JSON, edits and saves them, then reloads them to check which
 * sections survive. Together the tests pin the loader's rules: missing sections load as null,
 * plain strings become dropdown labels, malformed input becomes InvalidDataException naming the
 * file, and blank optional sections are left out on save.
 */
using System.Text.Json;
using CalteMex.Entities;
using CalteMex.Tests.Collections;

namespace CalteMex.Tests.Records;

[Collection("CalteMex data folder")]
public class SpecimenRecordLoaderTests
{
    /// <summary>
    /// Shared by two tests. The provenance fields are plain strings, and genus_certainty gives a
    /// number that a round trip must keep.
    /// </summary>
    private const string RecordJson = """
        {
          "record_identity": { "inventory_number": "AM-7", "record_title": "Ammonite" },
          "taxonomy_and_identification": {
            "scientific_classification": { "kingdom": "Animalia", "genus": "Dactylioceras", "genus_certainty": 80 }
          },
          "provenance": { "country": "France", "locality": "Bascharage" }
        }
        """;

    [Fact]
    public void A_record_loaded_from_json_is_saved_back_with_its_edit_and_its_other_sections()
    {
        using var folder = new CollectionTestFolder();
        string path = folder.Combine("Fossils", "AM-7.json");
        CollectionTestFolder.WriteFile(path, RecordJson);

        MuseumSpecimenRecord record = MuseumJsonLoader.LoadFromFile(path);
        // Only the genus is changed, so the certainty, inventory number and locality checks below
        // show that saving keeps the fields it was not asked to touch.
        record.TaxonomyAndIdentification.ScientificClassification!.Genus = "Hildoceras";
        MuseumJsonLoader.SaveToFile(path, record);

        MuseumSpecimenRecord reloaded = MuseumJsonLoader.LoadFromFile(path);
        Assert.Equal("Hildoceras", reloaded.TaxonomyAndIdentification.ScientificClassification!.Genus);
        Assert.Equal(80, reloaded.TaxonomyAndIdentification.ScientificClassification.GenusCertainty);
        Assert.Equal("AM-7", reloaded.RecordIdentity.InventoryNumber);
        // Locality was written as a plain string and must come back as the label of a dropdown
        // value.
        Assert.Equal("Bascharage", reloaded.Provenance.Locality!.Label);
    }

    [Fact]
    public void A_missing_section_loads_as_null_while_a_plain_text_dropdown_loads_as_a_label()
    {
        using var folder = new CollectionTestFolder();
        string path = folder.Combine("Fossils", "AM-8.json");
        CollectionTestFolder.WriteFile(path, RecordJson);

        MuseumSpecimenRecord record = MuseumJsonLoader.LoadFromFile(path);

        Assert.Null(record.AdministrationAndValue);
        Assert.Null(record.TypeSpecimenInformation);
        // A dropdown read from a plain string carries its text as the label and no id.
        Assert.Null(record.Provenance.Country!.Id);
        Assert.Equal("France", record.Provenance.Country.Label);
    }

    [Fact]
    public void A_malformed_section_or_a_null_document_is_reported_as_invalid_data()
    {
        using var folder = new CollectionTestFolder();
        string malformed = folder.Combine("Fossils", "AM-9.json");
        string empty = folder.Combine("Fossils", "AM-10.json");
        // A number where the provenance object belongs makes that section malformed while the rest
        // of the document is valid.
        CollectionTestFolder.WriteFile(malformed, """{ "record_identity": { "inventory_number": "AM-9" }, "provenance": 42 }""");
        // A literal JSON null deserializes to no record at all, which must also be reported as
        // invalid data.
        CollectionTestFolder.WriteFile(empty, "null");

        var invalid = Assert.Throws<InvalidDataException>(() => MuseumJsonLoader.LoadFromFile(malformed));
        Assert.Contains(malformed, invalid.Message);
        // The message must name the file, and the JSON error is kept as the inner exception.
        Assert.IsAssignableFrom<JsonException>(invalid.InnerException);
        Assert.Throws<InvalidDataException>(() => MuseumJsonLoader.LoadFromFile(empty));
    }

    [Fact]
    public void Blank_optional_sections_are_dropped_on_save_and_a_doi_url_is_kept_bare()
    {
        using var folder = new CollectionTestFolder();
        string path = folder.Combine("Fossils", "AM-11.json");
        var record = new MuseumSpecimenRecord
        {
            Provenance = new Provenance { AdvancedGeoreference = new AdvancedGeoreferenceMetadata { GeoreferencedBy = "  " } },
            VerbatimOriginalLabelInformation = new VerbatimOriginalLabelInformation(),
            TypeSpecimenInformation = new TypeSpecimenInformation { IsTypeMaterial = true, TypeStatus = " Holotype ", Doi = "https://doi.org/10.1234/abc" }
        };

        MuseumJsonLoader.SaveToFile(path, record);

        string json = File.ReadAllText(path);
        // Both the whitespace-only section and the entirely empty section must be missing from the
        // written JSON.
        Assert.DoesNotContain("advanced_georeference", json);
        Assert.DoesNotContain("verbatim_original_label_information", json);
        MuseumSpecimenRecord reloaded = MuseumJsonLoader.LoadFromFile(path);
        Assert.Equal("Holotype", reloaded.TypeSpecimenInformation!.TypeStatus);
        // The type status is trimmed of its spaces, and the DOI loses its resolver prefix, leaving
        // only the bare identifier.
        Assert.Equal("10.1234/abc", reloaded.TypeSpecimenInformation.Doi);
    }
}
