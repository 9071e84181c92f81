using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LormeDor.Configuration;
using LormeDor.Services.Messages;
using LormeDor.Services.Notifications;

namespace LormeDor.Services.Updates;

/// <summary>
/// Runtime controller of the "new version available" notice. The service DETECTS and
/// (optionally) NOTIFIES exactly once per new version, but NEVER installs, stages, or
/// restarts.
///
/// Notification protocol: the marker file holds the version that has already been
/// notified about. When a newer version is reported and the marker does not match, the
/// marker is written BEFORE the send and ONE alert goes out. If the marker cannot be
/// written, the notification is skipped (no repeat-loop).
///
/// A failing check never impacts the control of the batteries.
/// </summary>
public class UpdateCheckService : BackgroundService
{
    /// <summary>Fallback release notes page if the server sends no blogPageUrl.</summary>
    private const string FallbackBlogUrl = "https://updates.example/Blog/87";

    /// <summary>Marker file of the notified version, in the app data directory.</summary>
    private const string NoticeFileName = ".update-notified";

    /// <summary>Cadence of the update check.</summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);

    private readonly ILogger<UpdateCheckService> _logger;

    /// <summary>Message catalog: subject and notification text sent to recipients.</summary>
    private readonly MessageCatalog _messages;

    private readonly INotificationService _notificationService;

    private readonly UpdateConfig _config;

    /// <summary>Version whose notification state is currently tracked.</summary>
    private string _versionInFlight;

    /// <summary>True when the tracked version needs no further notice.</summary>
    private bool _settled;

    public UpdateCheckService(
        IOptions<UpdateConfig> config,
        INotificationService notificationService,
        ILogger<UpdateCheckService> logger,
        MessageCatalog? messages = null)
    {
        _config = config.Value;
        _notificationService = notificationService;
        _logger = logger;
        _messages = messages ?? MessageCatalog.English;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            _logger.LogInformation(
                "Update notice enabled — checking every {Hours}h, notifying once per new version",
                CheckInterval.TotalHours);

            // Catalog language: the changelog translation matches the alert text.
            var checker = new UpdateChecker("LormeDor", _messages.LanguageCode, _config.Endpoint);

            while (!stoppingToken.IsCancellationRequested)
            {
                // CheckAsync never throws and returns null on failure, so a failed check just
                // waits for the next interval.
                var info = await checker.CheckAsync(
                    ex => _logger.LogDebug(ex, "Update check failed (non-critical)"),
                    stoppingToken);
                if (info != null)
                {
                    await AnnounceAsync(info);
                }

                // On shutdown the delay throws OperationCanceledException, which the filtered
                // handler below treats as graceful.
                await Task.Delay(CheckInterval, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Graceful shutdown
        }
        catch (Exception ex)
        {
            // Any other exception is swallowed here, so it does not reach the host. The loop is
            // not restarted.
            _logger.LogCritical(
                ex,
                "UpdateCheckService stopped on an unexpected error — no more version notices "
                    + "until the next restart. Battery protection is unaffected");
        }
    }

    private async Task AnnounceAsync(UpdateInfo info)
    {
        // A whitespace-only download URL counts as missing. The log then points at the release
        // notes page instead.
        var nonEmptyDownloadUrl = string.IsNullOrWhiteSpace(info.DownloadUrl) ? null : info.DownloadUrl;

        var blogUrl = string.IsNullOrWhiteSpace(info.BlogPageUrl) ? FallbackBlogUrl : info.BlogPageUrl;

        _logger.LogWarning(
            "A new version is available: {NewVersion} (installed: {CurrentVersion}). "
                + "This version will NOT install itself — download it from {Url}",
            info.LatestVersion, AppIdentity.GetCleanVersion(), nonEmptyDownloadUrl ?? blogUrl);

        if (_config.NotifyOnNewVersion)
        {
            await NotifyOnceAsync(info, nonEmptyDownloadUrl, blogUrl);
        }
    }

    /// <summary>
    /// Sends the notice at most once per new version: the marker is written before the
    /// send, and a version already in the marker stays silent.
    /// </summary>
    private async Task NotifyOnceAsync(UpdateInfo info, string? nonEmptyDownloadUrl, string blogUrl)
    {
        var version = info.LatestVersion;
        // The marker file is read only when the reported version changes. If the same version is
        // reported every hour, the file is read once and the cached _settled answers the rest.
        if (version != _versionInFlight)
        {
            _versionInFlight = version;
            // Exact match after trimming. Any other content in the marker, an older version
            // included, leaves the version unsettled.
            _settled = ReadNotifiedVersion() == version;
        }

        if (_settled)
        {
            return;
        }

        // Written BEFORE the send; a write failure skips the notification rather
        // than repeating it at every restart.
        if (!WriteNotifiedVersion(version))
        {
            // Settled even on a write failure. This version is not tried again in this process;
            // after a restart the marker is read again.
            _settled = true;
            return;
        }

        // Settled before the send. A failed or refused send is not retried, because the marker
        // already holds the version.
        _settled = true;
        await SendNotificationAsync(info, nonEmptyDownloadUrl, blogUrl);
    }

    private async Task SendNotificationAsync(UpdateInfo info, string? nonEmptyDownloadUrl, string blogUrl)
    {
        // Changelog is null when the server omits it. The null-conditionals below then pass nulls
        // to the message body.
        ChangelogInfo changelog = info.Changelog;

        try
        {
            var sent = await _notificationService.SendInfo(
                _messages.UpdateAvailableSubject(info.LatestVersion),
                _messages.UpdateAvailableBody(
                    info.LatestVersion,
                    AppIdentity.GetCleanVersion(),
                    changelog?.Version,
                    changelog?.Text,
                    nonEmptyDownloadUrl,
                    blogUrl));
            // False means no channel accepted the notice. This is only logged, since the marker is
            // already written.
            if (!sent)
            {
                _logger.LogWarning("No channel took the update notice for version {Version}", info.LatestVersion);
                return;
            }

            _logger.LogInformation("Update notice sent for version {Version}", info.LatestVersion);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not send the update notice for version {Version}", info.LatestVersion);
        }
    }

    /// <summary>
    /// Path of the version-notified marker, in the app data directory.
    /// </summary>
    private static string NoticeFilePath =>
        Path.Combine(AppIdentity.GetAppDataDirectory(), NoticeFileName);


    /// <summary>
    /// Version already notified about, read from the marker file.
    /// </summary>
    /// <returns>Null when the file does not exist or cannot be read.</returns>
    private string ReadNotifiedVersion()
    {
        try
        {
            var path = NoticeFilePath;
            // Trimmed so the comparison with the untrimmed version that was written tolerates
            // surrounding whitespace.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the update notice marker");
            return null;
        }
    }

    /// <summary>
    /// Records the notified version BEFORE the single send. A write error cancels the
    /// notice attempt instead of making it restart-repeating.
    /// </summary>
    private bool WriteNotifiedVersion(string version)
    {
        try
        {
            // Overwrites the file, so the marker holds only the last notified version.
            File.WriteAllText(NoticeFilePath, version);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Could not persist the update notice marker — notification skipped to avoid repeating it at every restart");
            return false;
        }
    }
}
