/*
 * One condition check stored as JSON: a check date kept as free text, so no date format is
 * enforced, plus a trend, two risk factors as dropdown selections and a note, all nullable.
 */
using System.Text.Json.Serialization;
using WinFormsMdiPrototype;

namespace CalteMex.Entities;

public class ConditionMonitoring
{
    [JsonPropertyName("last_condition_check")]
    public string? LastConditionCheck { get; set; }

    [JsonPropertyName("condition_trend")]
    public DropdownValue2? ConditionTrend { get; set; }

    [JsonPropertyName("risk_factors_1")]
    public DropdownValue2? RiskFactors1 { get; set; }

    [JsonPropertyName("risk_factors_2")]
    public DropdownValue2? RiskFactors2 { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }
}
