using Serilog;
using LormeDor.Services.Messages;
using LormeDor.Services.Notifications;

namespace LormeDor.Services;

/// <summary>
/// Warns once that the licence is going to stop working, instead of changing state silently.
///
/// Two shapes are handled:
///
///   * a trial near its end: the user is invited to the store;
///   * a paid licence near its end with the renewal failing: the user is asked to act, with the
///     reason the renewal failed.
/// </summary>
public sealed class LicenseExpiryNotifier
{
    /// <summary>Warned once. Each stage - 7 days, 1 day - is a key of its own.</summary>
    public const string MarkerFileName = ".licence-deadline-notified";

    private readonly INotificationService _notifications;
    private readonly MessageCatalog _messages;
    private readonly string _markerPath;

    private readonly string _purchaseUrl;
    private readonly bool _licenseCommandAvailable;

    public LicenseExpiryNotifier(INotificationService notifications, MessageCatalog messages,
        string stateDirectory, string purchaseUrl, bool licenseCommandAvailable = false)
    {
        _notifications = notifications;
        _messages = messages;
        _markerPath = Path.Combine(stateDirectory, MarkerFileName);
        _purchaseUrl = purchaseUrl;
        _licenseCommandAvailable = licenseCommandAvailable;
    }

    /// <summary>
    /// The key that identifies one warning, or null when there is no dated expiry to warn about.
    /// </summary>
    public static string? DeadlineKey(LicenseOutlook outlook)
    {
        // With no expiry date there is nothing to date a warning by, so no key.
        if (outlook.ExpiresAtUtc is not { } expires)
            return null;

        return outlook.Kind switch
        {
            LicenseOutlookKind.TrialEnding => FormattableString.Invariant($"{TrialKeyWithoutStage(expires)} @{Stage(outlook.DaysLeft)}"),
            LicenseOutlookKind.Nearing => FormattableString.Invariant($"PaidEnding {expires:yyyy-MM-dd}"),
            _ => null
        };
    }

    /// <remarks>
    /// Keyed on the expiry date: issuing or renewing a licence moves the date, so the new expiry
    /// warns again.
    /// </remarks>
    private static string TrialKeyWithoutStage(DateTime expires)
        => FormattableString.Invariant($"TrialEnding {expires:yyyy-MM-dd}");

    /// <remarks>
    /// Two warning stages, not one: one while more than a day is left, and one on the final day.
    /// </remarks>
    private static int Stage(int daysLeft) => daysLeft > 1 ? 7 : 1;

    private static bool AlreadySent(HashSet<string> marks, string key, LicenseOutlook outlook) =>
        marks.Contains(key)
        || outlook.Kind == LicenseOutlookKind.TrialEnding
           && Stage(outlook.DaysLeft) == 7
           && outlook.ExpiresAtUtc is { } expires
           && marks.Contains(TrialKeyWithoutStage(expires));

    /// <summary>
    /// Warns when the licence has a near deadline - unless the warning was already sent.
    /// Never throws: a failing notification channel must not turn the run into a failure.
    /// <param name="problem">
    /// Why the renewal failed; only reported for a paid licence.
    /// </param>
    /// </summary>
    public async Task CheckAsync(LicenseOutlook outlook, RenewalProblem? problem)
    {
        var key = DeadlineKey(outlook);
        // The marker is re-read on every check, so a mark written by an earlier run is seen.
        if (key is null || AlreadySent(ReadMarker(), key, outlook))
            return;

        // Not null here: DeadlineKey returns null whenever ExpiresAtUtc is unset.
        var deadline = outlook.ExpiresAtUtc!.Value.ToLocalTime();

        Log.Warning("Licence ({Type}) ends on {Date:dd/MM/yyyy}, in {Days} day(s){Why} - warning the user",
            outlook.TypeName, deadline, outlook.DaysLeft,
            outlook.Kind == LicenseOutlookKind.Nearing ? $", renewal failed ({problem})" : "");

        // The trial's invitation to buy: remembered BEFORE it is sent, so a failed delivery is
        // not repeated at every later check.
        if (outlook.Kind == LicenseOutlookKind.TrialEnding && !Remember(key))
        {
            // The state directory was not writable: sending now would repeat this warning at the
            // next check.
            Log.Warning("Trial invitation not sent: the marker could not be written, and sending it would repeat it at the next check");
            return;
        }

        bool sent;
        try
        {
            sent = outlook.Kind == LicenseOutlookKind.TrialEnding
                ? await _notifications.SendWarning(
                      _messages.TrialEndingSubject(outlook.DaysLeft),
                      _messages.TrialEndingNotice(deadline, outlook.DaysLeft, _licenseCommandAvailable, _purchaseUrl))
                : await _notifications.SendWarning(
                    _messages.LicenseEndingSubject(outlook.DaysLeft),
                    _messages.LicenseEndingNotice(deadline, outlook.DaysLeft, problem ?? RenewalProblem.Unknown, _purchaseUrl));
        }
        catch (Exception ex)
        {
            // A failing sender never aborts the run: the deadline is a warning, not a prerequisite.
            Log.Warning(ex, "Licence deadline warning failed - retried at the next daily check");
            // A trial key is already recorded at this point, so a failure here leaves only a paid
            // warning unrecorded.
            return;
        }

        // The trial's invitation was remembered already, sent or not.
        if (outlook.Kind == LicenseOutlookKind.TrialEnding)
            return;

        // A paid warning is recorded only after a channel reports delivery. A false result or an
        // exception leaves it unrecorded for the next check.
        if (!sent)
        {
            // Not remembered, so the warning is retried at the next check rather than lost.
            Log.Warning("Licence deadline warning not sent (no channel answered) - retried at the next daily check");
            return;
        }

        Remember(key);
    }

    private HashSet<string> ReadMarker()
    {
        try
        {
            // Lines are trimmed and blank ones dropped. Comparison is ordinal, so keys match only
            // with exact case.
            return File.Exists(_markerPath)
                ? File.ReadAllLines(_markerPath).Select(line => line.Trim()).Where(line => line.Length > 0)
                    .ToHashSet(StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Unreadable: treat as "not yet notified".
            return new HashSet<string>(StringComparer.Ordinal);
        }
    }

    /// <returns>True when the key was recorded. False: not recorded.</returns>
    private bool Remember(string key)
    {
        try
        {
            // The file is re-read just before writing, so marks added since the check began are
            // kept. The set collapses a duplicate key.
            var marks = ReadMarker();
            marks.Add(key);
            // The whole file is rewritten, sorted ordinally, so the same marks always produce the
            // same content.
            File.WriteAllLines(_markerPath, marks.Order(StringComparer.Ordinal));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Could not remember the licence deadline warning in {Path}", _markerPath);
            return false;
        }
    }
}
