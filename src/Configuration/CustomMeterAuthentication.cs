namespace LormeDor.Configuration;

/// <summary>
/// The HTTP authentication schemes the custom meter's endpoint may ask for.
/// </summary>
public enum CustomMeterAuthentication
{
    None,
    Basic,
    Bearer,
}
