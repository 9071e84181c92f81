namespace LormeDor.Configuration;

/// <summary>
/// Digest of the observed week; enabled by default.
/// </summary>
public class WeeklySummaryConfig
{
    /// <summary>
    /// Bound from the "WeeklySummary" configuration section.
    /// </summary>
    public const string Section = "WeeklySummary";

    public bool Enabled { get; set; } = true;
}
