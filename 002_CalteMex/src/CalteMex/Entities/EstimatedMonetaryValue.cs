/*
 * An estimated value: an optional amount, currency, usage and estimator as dropdown selections, an
 * assessment date kept as free text, and a note.
 */
using System.Text.Json.Serialization;
using WinFormsMdiPrototype;

namespace CalteMex.Entities;

public sealed class EstimatedMonetaryValue
{
    [JsonPropertyName("amount")]
    public double? Amount { get; set; }

    [JsonPropertyName("currency")]
    public DropdownValue2? Currency { get; set; }

    [JsonPropertyName("usage")]
    public DropdownValue2? Usage { get; set; }

    [JsonPropertyName("estimate_by")]
    public DropdownValue2? EstimatedBy { get; set; }

    /// <summary>
    /// The attribute fixes the capitalized key "Assessment_Date", unlike the lowercase keys beside
    /// it.
    /// </summary>
    [JsonPropertyName("Assessment_Date")]
    public string? AssessmentDate { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }
}
