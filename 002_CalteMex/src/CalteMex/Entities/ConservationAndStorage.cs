/*
 * Groups the conservation and storage sections of a record for JSON: four optional sub-objects
 * that stay null when their keys are absent, and a list of condition checks.
 */
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

public sealed class ConservationAndStorage
{
    [JsonPropertyName("matrix_support")]
    public MatrixSupport? MatrixSupport { get; set; }

    [JsonPropertyName("conservation_state")]
    public ConservationState? ConservationState { get; set; }

    [JsonPropertyName("conservation_recommendations")]
    public ConservationRecommendations? ConservationRecommendations { get; set; }

    [JsonPropertyName("handling_and_transport")]
    public HandlingAndTransport? HandlingAndTransport { get; set; }

    /// <summary>
    /// Starts as an empty list so checks can be added without a null test; an explicit JSON null
    /// would still replace it with null.
    /// </summary>
    [JsonPropertyName("condition_monitoring")]
    public List<ConditionMonitoring> ConditionMonitoringList { get; set; } = new();
}
