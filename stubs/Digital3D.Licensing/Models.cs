// Stand-in for the maker's licensing library, which no registry serves. It holds only the
// members LormeDor calls, and like a licence server that cannot be reached it never grants one.
namespace Digital3D.Licensing.Models;

public enum LicenseType
{
    Trial,
    Subscription,
}

/// <summary>A licence as read from its file.</summary>
public sealed class LicenseInfo
{
    public DateTime? ExpirationDate { get; set; }
    public LicenseType LicenseType { get; set; }
}

public enum LicenseRenewalOutcome
{
    Renewed,
    NoSubscription,
    Offline,
    ServerUnreachable,
    NotSignedIn,
    TokenRenewalFailed,
    DeviceLimitReached,
}

/// <summary>What one renewal attempt came to.</summary>
public sealed class LicenseRenewalResult
{
    public LicenseRenewalOutcome Outcome { get; set; }
    public bool Success { get; set; }
}

/// <summary>The subscription as last known, and whether that came from the server.</summary>
public sealed class SubscriptionStatus
{
    public bool IsActive { get; set; }
    public bool IsOnlineResult { get; set; }
}
