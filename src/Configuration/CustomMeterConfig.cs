namespace LormeDor.Configuration;

/// <summary>
/// Optional external power meter, read from an HTTP(S) endpoint that
/// returns JSON; the reading is taken from the value at
/// <see cref="ValuePath"/>.
/// </summary>
public class CustomMeterConfig
{
    public const string Section = "CustomMeter";

    /// <summary>
    /// Master switch for the external meter.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// HTTP(S) endpoint, e.g. "http://meter.example:8080/all.json".
    /// </summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>
    /// Path to the value inside the JSON document.
    /// </summary>
    public string ValuePath { get; set; } = string.Empty;

    /// <summary>
    /// Unit of the value at <see cref="ValuePath"/>: "W" (watts) or "kW"
    /// (kilowatts). Canonical spelling "W"/"kW"; parsing is case-insensitive.
    /// </summary>
    public string Unit { get; set; } = "W";

    /// <summary>
    /// Flip the sign of the reading.
    /// </summary>
    public bool InvertSign { get; set; }

    /// <summary>
    /// True when <see cref="Unit"/> names kilowatts.
    /// </summary>
    public bool IsKilowatts => IsKilowattsText(Unit);

    /// <summary>
    /// Normalizes a unit to its canonical spelling: "kW" for kilowatts,
    /// otherwise "W".
    /// </summary>
    public static string CanonicalUnit(string? unit) => IsKilowattsText(unit) ? "kW" : "W";

    /// <summary>
    /// Trimmed, case-insensitive match, so " KW " counts as kilowatts; null counts as watts.
    /// </summary>
    private static bool IsKilowattsText(string? unit) =>
        string.Equals(unit?.Trim(), "kW", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// HTTP authentication scheme for the configured endpoint: "None" (the
    /// default), "Basic" or "Bearer".
    /// </summary>
    public string Authentication { get; set; } = "None";

    /// <summary>
    /// Fail-closed parse of <see cref="Authentication"/>: any value other than
    /// a recognized scheme (case-insensitive) resolves to <see cref="CustomMeterAuthentication.None"/>.
    /// </summary>
    public CustomMeterAuthentication ResolvedAuthentication =>
        string.Equals(Authentication?.Trim(), "Bearer", StringComparison.OrdinalIgnoreCase)
            ? CustomMeterAuthentication.Bearer
            : string.Equals(Authentication?.Trim(), "Basic", StringComparison.OrdinalIgnoreCase)
                ? CustomMeterAuthentication.Basic
                : CustomMeterAuthentication.None;

    /// <summary>
    /// Username for <see cref="CustomMeterAuthentication.Basic"/>; ignored otherwise.
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Password for <see cref="CustomMeterAuthentication.Basic"/>; ignored
    /// otherwise.
    /// </summary>
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// Opaque token for <see cref="CustomMeterAuthentication.Bearer"/>; ignored
    /// otherwise.
    /// </summary>
    public string BearerToken { get; set; } = string.Empty;

    /// <summary>
    /// Converts the raw reading to watts: times 1000 for kilowatts, times -1
    /// on <see cref="InvertSign"/>. An unknown Unit falls back to watts
    /// (times 1).
    /// </summary>
    public double Factor => (IsKilowatts ? 1000.0 : 1.0) * (InvertSign ? -1.0 : 1.0);

    /// <summary>
    /// The endpoint's authority (host[:port]), or empty when
    /// <see cref="Url"/> is unset or invalid.
    /// </summary>
    public string Authority =>
        TryParseUrl(Url, out var uri) ? uri!.Authority : string.Empty;

    /// <summary>
    /// Accepts only credential-free HTTP(S) absolute URLs, rejecting userinfo
    /// and non-HTTP schemes.
    /// </summary>
    public static bool TryParseUrl(string? text, out Uri? uri)
    {
        // Set first so every false return leaves uri null.
        uri = null;

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Trimming allows surrounding whitespace in configuration; relative URLs are rejected
        // here.
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var parsed))
        {
            return false;
        }

        if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        if (parsed.UserInfo.Length > 0)
        {
            return false;
        }

        uri = parsed;
        return true;
    }

    /// <summary>
    /// Unlike CanonicalUnit, this reports unknown units instead of silently treating them as watts.
    /// </summary>
    public static bool IsValidUnit(string? unit) =>
        string.Equals(unit?.Trim(), "W", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(unit?.Trim(), "kW", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lets callers detect a misspelled scheme that ResolvedAuthentication would otherwise turn
    /// into None.
    /// </summary>
    public static bool IsValidAuthentication(string? authentication) =>
        string.Equals(authentication?.Trim(), "None", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(authentication?.Trim(), "Basic", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(authentication?.Trim(), "Bearer", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Normalizes an authentication scheme to its canonical spelling; unknown
    /// values collapse to "None".
    /// </summary>
    public static string CanonicalAuthentication(string? authentication) =>
        string.Equals(authentication?.Trim(), "Bearer", StringComparison.OrdinalIgnoreCase)
            ? "Bearer"
            : string.Equals(authentication?.Trim(), "Basic", StringComparison.OrdinalIgnoreCase)
                ? "Basic"
                : "None";
}
