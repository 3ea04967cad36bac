namespace CalteMex.Analytics;

/// <summary>Issues are listed in this order, most serious first.</summary>
public enum AnalyticsIssueSeverity
{
    Critical,
    Warning,
    Information
}
