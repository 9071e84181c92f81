using LormeDor.Configuration;
using LormeDor.Services.Messages;

namespace LormeDor.Services.Assistant;

/// <summary>How a line of the setup or the doctor is marked for the reader.</summary>
public enum CheckLevel
{
    Ok,
    Info,
    Warning,
    Problem,
}

/// <summary>Why a test e-mail did not leave.</summary>
public enum EmailFailure
{
    None,
    Authentication,
    Tls,
    Unreachable,
    Other,
}

/// <summary>Why a test Pushover message did not leave.</summary>
public enum PushoverFailure
{
    None,
    Authentication,
    Unreachable,
    Other,
}

/// <summary>The kinds of device the setup recognises on the network.</summary>
public enum DiscoveredKind
{
    Shelly,
    Smappee,
    Tellaren,
}

/// <summary>What the doctor finds wrong with the installed service unit.</summary>
public enum ServiceUnitIssue
{
    NotEnabled,
}

/// <summary>Where the setup writes what it reports, so the steps do not depend on a terminal.</summary>
public interface IAssistantConsole
{
    void Report(CheckLevel level, string text);
    void WriteLine(string text);
}

/// <summary>Sends one test e-mail with the settings being entered.</summary>
public delegate Task<EmailTestOutcome> SendTestEmail(NotificationConfig config, MessageCatalog messages);
