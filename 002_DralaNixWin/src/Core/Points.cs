namespace DralaNix.Win.Core;

/// <summary>
/// Points are minutes at 30/minute. Numbers shown to the customer are whole numbers.
/// </summary>
public static class Points
{
    public const double PerMinute = 30.0;

    /// <summary>Points per second at 30 pt/min.</summary>
    public const double PerSecond = 0.5;

    /// <summary>Below this ~2 minutes remain.</summary>
    public const double LowBalanceThreshold = 60.0;

    /// <summary>Fallback cloud rate when the real-time <c>ptsPerS</c> field is absent.</summary>
    public const double CloudRateDefault = 46.0;

    /// <summary>
    /// Seconds × 30 / 60 gives 0.5 points per second, so 120 s costs 60 points. Rates below 1 per
    /// minute are raised to 1.
    /// </summary>
    public static double Used(double seconds, double perMinute = PerMinute) =>
        Math.Max(0, seconds) * Math.Max(perMinute, 1) / 60.0;

    /// <summary>
    /// Example: 90 points at 30/min is 3 minutes. A negative balance reads as 0.
    /// </summary>
    public static double Minutes(double points, double perMinute = PerMinute) =>
        Math.Max(0, points) / Math.Max(perMinute, 1);

    /// <summary>Whole points, thousands separated.</summary>
    public static string FormatInt(double v) =>
        Math.Round(v).ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Minutes are not wrapped into hours, so 3725 s shows as "62:05".
    /// </summary>
    public static string Clock(int seconds) => $"{seconds / 60:00}:{seconds % 60:00}";
}
