namespace LormeDor.Services.PowerSources;

/// <summary>A failed read of the custom meter: where it was asked, and what went wrong.</summary>
public sealed record CustomMeterReading(string Url, string Error);
