namespace LormeDor.Services.Assistant;

/// <summary>
/// The questions the setup asks, named by intent. Every one takes the question to ask and
/// the value to keep when Enter is pressed.
/// </summary>
public sealed record SetupPrompts(
    Func<string, string, string> Ask,
    Func<string, string> AskSecret,
    Func<string, bool, bool> AskYesNo,
    Func<string, int, int, int, int> AskNumber,
    Action<AppSettingsDocument, string, string> SetSecret,
    Func<string, bool> SecretFileDefines);

/// <summary>
/// What scanning the network found at one address.
/// </summary>
public sealed record DiscoveredDevice(
    DiscoveredKind Kind, string Address, string Detail, bool AuthenticationEnabled);
