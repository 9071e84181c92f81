using Digital3D.Licensing.Models;

namespace LormeDor.Services;

/// <summary>
/// The decision rules behind automatic licence renewal: whether a pass renewed the licence,
/// and when consecutive failed passes should stop further retries.
/// </summary>
/// <remarks>
/// Kept free of I/O deliberately, so the decision can be tested on its own.
/// </remarks>
public sealed class LicenseRenewalPolicy
{
    /// <summary>
    /// The number of consecutive failed passes after which renewal stops retrying.
    /// </summary>
    public const int MaxConsecutiveFailures = 2;

    /// <summary>
    /// Changes only through the methods below and is reset only by a successful pass or
    /// RecordSuccess.
    /// </summary>
    private int _consecutiveFailures;

    /// <summary>How many consecutive failed passes this policy has recorded.</summary>
    public int ConsecutiveFailures => _consecutiveFailures;

    /// <summary>True once <see cref="MaxConsecutiveFailures"/> failed passes have been recorded
    /// in a row.</summary>
    public bool ShouldStop => _consecutiveFailures >= MaxConsecutiveFailures;

    /// <summary>True when the subscription is active and the last renewal attempt succeeded.</summary>
    public static bool Renewed(SubscriptionStatus status, LicenseRenewalResult? lastRenewal)
    {
        // A null status throws. A null lastRenewal simply counts as not renewed.
        ArgumentNullException.ThrowIfNull(status);
        return status.IsActive && lastRenewal?.Success == true;
    }

    /// <summary>Names the outcome of one pass: <see cref="LicenseCheckOutcome.Renewed"/>, or the
    /// result of <see cref="RecordFailure"/>.</summary>
    public LicenseCheckOutcome EvaluateReauthentication(SubscriptionStatus status, LicenseRenewalResult? lastRenewal)
    {
        // A successful pass resets the counter, so Stop requires failures with no success in
        // between.
        if (Renewed(status, lastRenewal))
        {
            _consecutiveFailures = 0;
            return LicenseCheckOutcome.Renewed;
        }
        return RecordFailure();
    }

    /// <summary>
    /// Clears the failure counter.
    /// </summary>
    public void RecordSuccess() => _consecutiveFailures = 0;

    /// <summary>
    /// Records one failed pass and says whether to retry or stop.
    /// </summary>
    public LicenseCheckOutcome RecordFailure()
    {
        // With a limit of 2, the first failure returns Retry and the second returns Stop. Later
        // failures keep returning Stop until the counter is reset.
        _consecutiveFailures++;
        return ShouldStop ? LicenseCheckOutcome.Stop : LicenseCheckOutcome.Retry;
    }
}
