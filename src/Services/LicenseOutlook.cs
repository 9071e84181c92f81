using Digital3D.Licensing.Models;

namespace LormeDor.Services;

/// <summary>
/// Hoe het er voor de huidige licentie uitziet, uitgedrukt in waarden die de interface rechtstreeks
/// kan gebruiken.
/// </summary>
public sealed record LicenseOutlook(
    LicenseOutlookKind Kind,
    DateTime? ExpiresAtUtc,
    int DaysLeft,
    string TypeName)
{
    /// <summary>
    /// Binnen deze termijn (in dagen) geldt een naderende vervaldatum als reden tot ingrijpen.
    /// </summary>
    public const int WarningDays = 7;

    /// <summary>
    /// Leidt de beoordeling af uit de licentie, of het licentiebestand bestaat, of de licentie
    /// op dit moment geldig is en de huidige tijd.
    /// </summary>
    public static LicenseOutlook Evaluate(
        LicenseInfo? license,
        bool fileExists,
        bool currentlyValid,
        DateTime nowUtc)
    {
        // With no licence, an existing file means it could not be read (Invalid), while a missing
        // file means there is none (None).
        if (license is null)
        {
            return new(
                fileExists ? LicenseOutlookKind.Invalid : LicenseOutlookKind.None,
                null, 0, string.Empty);
        }

        var expiresAt = license.ExpirationDate;
        // Rounds up, so 1.2 days left gives 2 and half a day gives 1. With no expiry date the
        // count is 0, and that licence is never expired or nearing.
        var daysLeft = expiresAt is null
            ? 0
            : (int)Math.Ceiling((expiresAt.Value - nowUtc).TotalDays);
        // An expiry exactly equal to now already counts as expired.
        var expired = expiresAt is not null && expiresAt.Value <= nowUtc;
        // Uses the rounded count, so 6.3 days left (rounded to 7) still falls inside the 7-day
        // warning window.
        var nearing = expiresAt is not null && !expired && daysLeft <= WarningDays;

        var typeName = license.LicenseType.ToString();

        // Trials ignore currentlyValid. For other types expiry is checked before validity, so an
        // expired licence reports Over rather than Rejected. DaysLeft is clamped to 0 once the
        // date has passed.
        return license.LicenseType == LicenseType.Trial
            ? new(
                expired ? LicenseOutlookKind.TrialEnded :
                nearing ? LicenseOutlookKind.TrialEnding :
                          LicenseOutlookKind.TrialActive,
                expiresAt, Math.Max(0, daysLeft), typeName)
            : new(
                expired ? LicenseOutlookKind.Over :
                !currentlyValid ? LicenseOutlookKind.Rejected :
                nearing ? LicenseOutlookKind.Nearing :
                          LicenseOutlookKind.Active,
                expiresAt, Math.Max(0, daysLeft), typeName);
    }

    /// <summary>
    /// Vertaalt de uitkomst van de laatste verlengpoging naar het probleem dat de gebruiker
    /// te zien krijgt.
    /// </summary>
    /// <param name="lastRenewal">Laatste verlengpoging, of <see langword="null"/> als er geen was.</param>
    public static RenewalProblem RenewalProblemFrom(LicenseRenewalResult? lastRenewal) =>
        lastRenewal?.Outcome switch
        {
            LicenseRenewalOutcome.NoSubscription => RenewalProblem.NoSubscription,
            LicenseRenewalOutcome.Offline or LicenseRenewalOutcome.ServerUnreachable
                                                 => RenewalProblem.Offline,
            LicenseRenewalOutcome.NotSignedIn or LicenseRenewalOutcome.TokenRenewalFailed
                                                 => RenewalProblem.NotSignedIn,
            LicenseRenewalOutcome.DeviceLimitReached => RenewalProblem.DeviceLimitReached,
            _ => RenewalProblem.Unknown
        };

    /// <summary>
    /// Bepaalt het verlengprobleem uit de laatst bekende abonnementsstatus en de laatste
    /// verlengpoging. Een inactief abonnement volgens de server betekent geen abonnement;
    /// zonder antwoord van de server geldt het als offline.
    /// </summary>
    /// <param name="status">Laatst bekende status, incl. of het antwoord van de server kwam.</param>
    /// <param name="lastRenewal">Laatste poging; bepaalt het waarom bij een actief abonnement.</param>
    public static RenewalProblem RenewalProblemFrom(
        SubscriptionStatus? status, LicenseRenewalResult? lastRenewal) =>
        status?.IsActive == true
            ? RenewalProblemFrom(lastRenewal)
            : status?.IsOnlineResult == true
                ? RenewalProblem.NoSubscription
                : RenewalProblem.Offline;
}
