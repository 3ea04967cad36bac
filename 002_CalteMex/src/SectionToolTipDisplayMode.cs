/*
 * Tooltip size setting written to JSON as member names; Description attributes hold readable
 * labels.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SectionToolTipDisplayMode
{
    [Description("Small tooltips")]
    Small,

    [Description("Large detailed tooltips")]
    Large
}
