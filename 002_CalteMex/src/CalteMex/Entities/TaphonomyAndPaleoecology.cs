/*
 * Plain data classes that System.Text.Json maps to and from snake_case JSON keys, grouping a
 * taphonomic assessment and a paleoecological interpretation under one root object. Each property
 * is nullable and holds no logic, so a missing key leaves its property null. The data forms a
 * tree: the root holds a Taphonomy, which holds coded dropdown values, free-text process,
 * interpretation and quality records, and an evaluation date.
 */
using WinFormsMdiPrototype;
using CalteMex.UI;
using System.Text.Json.Serialization;

namespace CalteMex.Entities
{
    /// <summary>
    /// Root of the section; either branch may be null when its JSON key is missing or null.
    /// </summary>
    public sealed class TaphonomyAndPaleoecology
    {
        [JsonPropertyName("taphonomy")]
        public Taphonomy? Taphonomy { get; set; }

        [JsonPropertyName("paleoecological_interpretation")]
        public PaleoecologicalInterpretation? PaleoecologicalInterpretation { get; set; }
    }


    /// <summary>
    /// Eleven categorical traits are held as DropdownValue2 values, while the summary, process,
    /// interpretation and quality parts are free text or nested objects.
    /// </summary>
    public sealed class Taphonomy
    {
        [JsonPropertyName("summary")]
        public string? Summary { get; set; }

        [JsonPropertyName("evaluator")]
        public DropdownValue2? Evaluator { get; set; }

        [JsonPropertyName("transport_origin")]
        public DropdownValue2? TransportOrigin { get; set; }

        [JsonPropertyName("occurrence_position")]
        public DropdownValue2? OccurrencePosition { get; set; }

        [JsonPropertyName("articulation")]
        public DropdownValue2? Articulation { get; set; }

        [JsonPropertyName("fragmentation")]
        public DropdownValue2? Fragmentation { get; set; }

        [JsonPropertyName("abrasion")]
        public DropdownValue2? Abrasion { get; set; }

        [JsonPropertyName("compression")]
        public DropdownValue2? Compression { get; set; }

        [JsonPropertyName("preferential_orientation")]
        public DropdownValue2? PreferentialOrientation { get; set; }

        [JsonPropertyName("preservation_3d")]
        public DropdownValue2? Preservation3D { get; set; }

        [JsonPropertyName("preservation_2d")]
        public DropdownValue2? Preservation2D { get; set; }

        [JsonPropertyName("alteration")]
        public DropdownValue2? Alteration { get; set; }

        [JsonPropertyName("observed_processes")]
        public TaphonomicProcess? ObservedProcesses { get; set; }

        [JsonPropertyName("interpretation")]
        public TaphonomyInterpretation? Interpretation { get; set; }

        /// <summary>
        /// The C# name Quality differs from the JSON key, so renaming the property leaves the
        /// stored format unchanged, but editing the attribute changes it.
        /// </summary>
        [JsonPropertyName("taphonomic_quality")]
        public TaphonomicQuality? Quality { get; set; }

        /// <summary>
        /// System.Text.Json reads and writes this in its default ISO 8601 form unless the
        /// serializer options say otherwise.
        /// </summary>
        [JsonPropertyName("evaluation_date")]
        public DateTime? EvaluationDate { get; set; }
    }

    /// <summary>
    /// Every field, including intensity and confidence, is an unconstrained string, so no scale or
    /// set of allowed values is enforced here.
    /// </summary>
    public sealed class TaphonomicProcess
    {
        [JsonPropertyName("process_type")]
        public string? ProcessType { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("intensity")]
        public string? Intensity { get; set; }

        [JsonPropertyName("confidence_level")]
        public string? ConfidenceLevel { get; set; }
    }

    public sealed class TaphonomicQuality
    {
        [JsonPropertyName("grade")]
        public string? Grade { get; set; }

        [JsonPropertyName("grading_system")]
        public string? GradingSystem { get; set; }

        [JsonPropertyName("grade_definition")]
        public string? GradeDefinition { get; set; }

        [JsonPropertyName("justification")]
        public string? Justification { get; set; }

        [JsonPropertyName("confidence_level")]
        public string? ConfidenceLevel { get; set; }
    }

    /// <summary>
    /// Holds interpretive text only; nothing here checks that these fields agree with the coded
    /// traits in Taphonomy.
    /// </summary>
    public sealed class TaphonomyInterpretation
    {
        [JsonPropertyName("accumulation_type")]
        public string? AccumulationType { get; set; }

        [JsonPropertyName("depositional_environment")]
        public string? DepositionalEnvironment { get; set; }

        [JsonPropertyName("hydrodynamic_energy")]
        public string? HydrodynamicEnergy { get; set; }

        [JsonPropertyName("burial_process")]
        public string? BurialProcess { get; set; }

        [JsonPropertyName("post_depositional_reworking")]
        public string? PostDepositionalReworking { get; set; }

        [JsonPropertyName("interpretive_statement")]
        public string? InterpretiveStatement { get; set; }
    }
}
