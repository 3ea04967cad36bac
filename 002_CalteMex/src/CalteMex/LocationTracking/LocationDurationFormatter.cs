using System.Globalization;

namespace CalteMex.LocationTracking;

/// <summary>
/// Short text for time spent at a location: "3 d 4 h", "5 h 12 min", "8 min", or "&lt; 1 min". A
/// negative span (a departure recorded before the arrival) reads as zero.
/// </summary>
public static class LocationDurationFormatter
{
    public static string Format(TimeSpan duration)
    {
        if (duration < TimeSpan.Zero) duration = TimeSpan.Zero;
        string F(int value) => value.ToString(CultureInfo.CurrentCulture);
        if (duration.TotalDays >= 1)
            return duration.Hours == 0 ? $"{F((int)duration.TotalDays)} d" : $"{F((int)duration.TotalDays)} d {F(duration.Hours)} h";
        if (duration.TotalHours >= 1)
            return duration.Minutes == 0 ? $"{F(duration.Hours)} h" : $"{F(duration.Hours)} h {F(duration.Minutes)} min";
        return duration.TotalMinutes >= 1 ? $"{F(duration.Minutes)} min" : "< 1 min";
    }
}
