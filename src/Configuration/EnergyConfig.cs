namespace LormeDor.Configuration;

public class EnergyConfig
{
    /// <summary>
    /// Bound from the "Energy" configuration section.
    /// </summary>
    public const string Section = "Energy";

    /// <summary>
    /// Electricity price per kWh in cents.
    /// </summary>
    public int PricePerKwhCents { get; set; } = 0;
}
