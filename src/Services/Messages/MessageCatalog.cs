/*
 * Picks and serves the text catalog for one language, and builds several of the longer messages
 * from pieces that each language supplies. Two shared catalogs, English and French, are created
 * once. From reads the configured language code, keeps only the part before the first hyphen and
 * compares it without regard to case. An empty setting gives English silently; an unrecognised one
 * gives English and logs a warning. The language subclasses supply each abstract sentence, while
 * this base class decides which sentences appear and in what order: the indicative cost, the
 * protection-alert subject, the update notice, the weekly summary and the residual-pause ending of
 * a refusal. The static helpers format durations and dates in the invariant culture, so they read
 * the same in either language, for example 80 minutes as "1h20".
 */
using LormeDor.Services.Assistant;
using LormeDor.Services.BatteryControllers;
using LormeDor.Services.Detection;
using LormeDor.Services.PowerSources;
using LormeDor.Services.Remote;
using LormeDor.Services.Summary;

namespace LormeDor.Services.Messages;

/// <summary>
/// Every sentence the person reads, outside the structured logs which are written for the machine.
///
/// Every text is reached through one member, so a missing translation is a compile error, and adding a
/// language is adding a member to one class and a registration.
/// </summary>
public abstract class MessageCatalog
{
    /// <summary>
    /// The key of <c>appsettings.json</c> which selects the language. <c>"en"</c>, <c>"fr"</c> and the
    /// regional forms are accepted (<c>"fr-FR"</c>).
    /// </summary>
    public const string ConfigurationKey = "Messages:Language";

    /// <summary>
    /// Both catalogs are built once, when the type is first used, and every call to English, French
    /// or From hands back one of these same two objects, so any state a catalog held would be
    /// shared by all its users.
    /// </summary>
    private static readonly MessageCatalog EnglishInstance = new EnglishMessages();
    private static readonly MessageCatalog FrenchInstance = new FrenchMessages();
    // An hour is the threshold where a measured duration reads as downtime rather than a reading delay.
    private static readonly TimeSpan DowntimeWorthSaying = TimeSpan.FromHours(1);

    /// <summary>The catalog for plain English.</summary>
    public static MessageCatalog English => EnglishInstance;

    /// <summary>The catalog for French.</summary>
    public static MessageCatalog French => FrenchInstance;

    /// <summary>
    /// The catalog named by the configuration, or English when none is named. A language that does not
    /// exist is reported in the structured log and ignored, and English is used.
    /// </summary>
    public static MessageCatalog From(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // The configuration indexer yields null when the key is absent, which the next check
        // treats like an empty value.
        string? requested = configuration[ConfigurationKey];
        // A missing, empty or whitespace-only setting is not an error: it means English, and
        // nothing is logged.
        if (string.IsNullOrWhiteSpace(requested))
        {
            return EnglishInstance;
        }

        // "fr-FR" selects French.
        string language = requested.Trim();
        // Only the first hyphen counts, so "fr-FR" and "fr-CA-x" both reduce to "fr". A leading
        // hyphen gives separator 0, so "-fr" is left whole and falls back to English, as does an
        // underscore form such as "fr_FR".
        int separator = language.IndexOf('-', StringComparison.Ordinal);
        if (separator > 0)
        {
            // For example, " en-GB " is trimmed to "en-GB" and cut here to "en".
            language = language[..separator];
        }

        // Upper-casing in the invariant culture makes "Fr", "fR" and "FR" equivalent and avoids
        // culture-specific case rules; anything other than the two codes falls through to the
        // warning.
        return language.ToUpperInvariant() switch
        {
            "EN" => EnglishInstance,
            "FR" => FrenchInstance,
            _ => FallBackToEnglish(requested),
        };
    }

    /// <summary>
    /// The warning carries the value exactly as configured, before trimming and before the region
    /// is cut, so the log shows what the person actually wrote.
    /// </summary>
    private static MessageCatalog FallBackToEnglish(string requested)
    {
        Serilog.Log.Warning(
            "Unknown language \"{Language}\" configured — falling back to English",
            requested);
        return EnglishInstance;
    }

    /// <summary>The culture every formatted number, date and duration is to be read with.</summary>
    protected abstract IFormatProvider Numbers { get; }

    public abstract string YesNoHint { get; }

    public abstract string KeepDefaultHint { get; }

    public abstract string SetupTelegramSkipped { get; }

    /// <summary>
    /// YesWord and NoWord are what each language shows. IsYes and IsNo below accept both languages'
    /// answers whatever catalog is active, so an English catalog still accepts "oui".
    /// </summary>
    public abstract string YesWord { get; }

    public abstract string NoWord { get; }

    /// <summary>True for an answer that means yes, in either language and regardless of case or surrounding spaces.</summary>
    public static bool IsYes(string answer)
    {
        // Trimming before upper-casing makes " oui " and "Oui" both become "OUI".
        string normalised = answer.Trim().ToUpperInvariant();
        // Single letters count, including the French "O". An answer that matches neither this list
        // nor the one in IsNo, such as an empty string, is neither yes nor no, so callers must
        // handle that third case.
        return normalised is "Y" or "YES" or "O" or "OUI";
    }

    /// <summary>True for an answer that means no, in either language.</summary>
    public static bool IsNo(string answer)
    {
        string normalised = answer.Trim().ToUpperInvariant();
        // "NON" is the only French-specific form, because "N" already covers the single-letter
        // answer in both languages.
        return normalised is "N" or "NO" or "NON";
    }

    public abstract string DoctorTitle(string version);
    public abstract string DoctorConfigurationSection { get; }
    public abstract string DoctorDevicesSection { get; }
    public abstract string DoctorNotificationsSection { get; }
    public abstract string DoctorServiceSection { get; }
    public abstract string DoctorSettingsFile(string path);
    public abstract string DoctorSettingsFileMissing(string path);
    public abstract string DoctorSettingsUnreadable(string path, string reason);
    public abstract string DoctorSettingUnreadable(string reason);
    public abstract string DoctorMissingKeys(int count, string keys);
    public abstract string DoctorLegacyLanguageKey { get; }
    public abstract string DoctorLanguage(string code);
    public abstract string DoctorStateDirectory(string path);
    public abstract string DoctorStateDirectoryUnreadable(string path);
    public abstract string DoctorLicense(LicenseOutlook outlook, bool mayBelongToAnotherAccount);
    public abstract string DoctorSubscriptionKey(bool configured);
    public abstract string DoctorPlaceholderHost(string key);
    public abstract string DoctorNoPowerSource { get; }
    public abstract string DoctorInvalidSetting(string key, string requirement, object value);
    public abstract string DoctorBothPowerSources { get; }
    public abstract string DoctorShellyIgnoredForCustomMeter { get; }
    public abstract string DoctorMeterReading(string meterName, double watts);
    public abstract string DoctorMeterCredentialsRejected(string meterName);
    public abstract string DoctorMeterUnreachable(string meterName);
    public abstract string CustomMeterReading(string name, string raw, double watts);
    public abstract string CustomMeterFailure(CustomMeterReading reading);
    public abstract string CustomMeterImplausible(double watts);
    public abstract string CustomMeterCredentialsInClear { get; }
    public abstract string DoctorHubStatus(int chargePercent, int minSocPercent, int outputLimitWatts, int homeWatts);
    public abstract string DoctorHubPaused { get; }
    public abstract string DoctorHubLevelUnknown { get; }
    public abstract string DoctorHubUnreachable(string address);
    public abstract string DoctorThreshold(double thresholdWatts);
    public abstract string DoctorCompensation(bool enabled);
    public abstract string DoctorReadingAboveThreshold(double watts, double thresholdWatts);
    public abstract string DoctorChannels(string channels);
    public abstract string DoctorNoChannel { get; }
    public abstract string DoctorNotifyHint { get; }
    public abstract string DoctorTestSubject { get; }
    public abstract string DoctorTestBody { get; }
    public abstract string DoctorTestSent { get; }
    public abstract string DoctorTestFailed { get; }
    public abstract string DoctorTelegramCommands(bool enabled);
    public abstract string DoctorWeeklySummary(bool enabled);
    public abstract string DoctorServiceNotChecked { get; }
    public abstract string DoctorServiceNotInstalled { get; }
    public abstract string DoctorServiceUnitOk(string path);
    public abstract string DoctorServiceIssue(ServiceUnitIssue issue);
    public abstract string DoctorVerdictOk { get; }
    public abstract string DoctorVerdictProblems(int problems, int warnings);

    public abstract string SetupTitle(string version);
    public abstract string SetupIntro(string path, bool fileExists);
    public abstract string SetupFileUnreadable(string path, string reason);
    public abstract string SetupFileNotReadable(string path, string reason);
    public abstract string SetupStep(int number, int total, string title);
    public abstract string SetupStepLanguage { get; }
    public abstract string SetupStepMeter { get; }
    public abstract string SetupStepHub { get; }
    public abstract string SetupStepThreshold { get; }
    public abstract string SetupStepTelegram { get; }
    public abstract string SetupStepOther { get; }
    public abstract string SetupScanning(int addressCount);
    public abstract string SetupNothingFound { get; }
    public abstract string SetupFound(string kind, string address, string detail);
    public abstract string SetupShellyAddress { get; }
    public abstract string SetupShellyAuthDetected { get; }
    public abstract string SetupShellyPassword { get; }
    public abstract string SetupRequirements { get; }
    public abstract string SetupSmappeeAlongsideQuestion { get; }
    public abstract string SetupSmappeeMeterReplaced { get; }
    public abstract string SetupSmappeeMeterKept { get; }
    public abstract string SetupSmappeeField(string field);
    public abstract string SetupHubAddress { get; }
    public abstract string SetupInvalidHost { get; }
    public abstract string SetupWriteFailed(string path, string reason);
    public abstract string SetupTesting { get; }
    public abstract string SetupRetry { get; }
    public abstract string SetupMeterKindQuestion { get; }
    public abstract string SetupCustomMeterIntro { get; }
    public abstract string SetupCustomMeterUrl { get; }
    public abstract string SetupInvalidUrl { get; }
    public abstract string SetupCustomMeterPath { get; }
    public abstract string SetupInvalidPath(string reason);
    public abstract string SetupCustomMeterUnit { get; }
    public abstract string SetupInvalidUnit { get; }
    public abstract string SetupCustomMeterInvert { get; }
    public abstract string SetupCustomMeterAuth { get; }
    public abstract string SetupInvalidAuth { get; }
    public abstract string SetupCustomMeterUsername { get; }
    public abstract string SetupCustomMeterPassword { get; }
    public abstract string SetupCustomMeterToken { get; }
    public abstract string SetupCustomMeterKeepAnyway { get; }
    public abstract string SetupCustomMeterNotEnabled { get; }
    public abstract string SetupCustomMeterPreviousKept { get; }
    public abstract string SetupCustomMeterKept { get; }
    public abstract string SetupCalibrateQuestion { get; }
    public abstract string SetupCalibrationNeedsFastMeter { get; }
    public abstract string SetupMeasuringIdle(int seconds);
    public abstract string SetupPlugVehicle { get; }
    public abstract string SetupMeasuringCharge(int seconds);
    public abstract string SetupCalibrationSkipped { get; }
    public abstract string SetupSolarPeak { get; }
    public abstract string SetupCalibrationResult(double baselineWatts, double idlePeakWatts, double chargingWatts, double vehicleWatts);
    public abstract string SetupWarnSmallStep(double vehicleWatts);
    public abstract string SetupWarnIdleReachesThreshold(double idlePeakWatts, double thresholdWatts);
    public abstract string SetupWarnSolar(double solarPeakWatts, double worstCaseWatts, double thresholdWatts);
    public abstract string SetupProposedThreshold(double thresholdWatts);
    public abstract string SetupThresholdPrompt { get; }
    public abstract string SetupTelegramToken { get; }
    public abstract string SetupTelegramTokenRefused { get; }
    public abstract string SetupTelegramBotOk(string botName);
    public abstract string SetupTelegramSendMessage(string botName);
    public abstract string SetupTelegramPickChats { get; }
    public abstract string SetupTelegramGroupMark { get; }
    public abstract string SetupTelegramGroupWarning { get; }
    public abstract string SetupTelegramNoChat { get; }
    public abstract string SetupTelegramChatId { get; }
    public abstract string SetupTelegramCommandsQuestion { get; }
    public abstract string SetupStepEmail { get; }
    public abstract string SetupStepPushover { get; }
    public abstract string SetupEmailQuestion { get; }
    public abstract string SetupEmailSkipped { get; }
    public abstract string SetupEmailHost { get; }
    public abstract string SetupEmailPort { get; }
    public abstract string SetupEmailImplicitTlsPort { get; }
    public abstract string SetupEmailSslQuestion { get; }
    public abstract string SetupEmailUsername { get; }
    public abstract string SetupEmailPassword { get; }
    public abstract string SetupEmailSecretFilePassword(string secretFilePath);
    public abstract string SetupEmailAppPassword { get; }
    public abstract string SetupEmailFrom { get; }
    public abstract string SetupEmailTo { get; }
    public abstract string SetupEmailTestSubject { get; }
    public abstract string SetupEmailTestBody { get; }
    public abstract string SetupEmailTestSent(string recipients);
    public abstract string SetupEmailTestFailed(string reason);
    public abstract string SetupEmailFailure(EmailFailure failure, string detail);
    public abstract string SetupEmailKeepAnyway { get; }
    public abstract string SetupEmailEnabledUnchanged { get; }
    public abstract string SetupPushoverQuestion { get; }
    public abstract string SetupPushoverSkipped { get; }
    public abstract string SetupPushoverWhere { get; }
    public abstract string SetupPushoverApiToken { get; }
    public abstract string SetupPushoverUserKey { get; }
    public abstract string SetupPushoverSecretFileKeys(string secretFilePath, string keys);
    public abstract string SetupPushoverTestSubject { get; }
    public abstract string SetupPushoverTestBody { get; }
    public abstract string SetupPushoverTestSent { get; }
    public abstract string SetupPushoverTestFailed(string reason);
    public abstract string SetupPushoverFailure(PushoverFailure failure, string detail);
    public abstract string SetupPushoverKeepAnyway { get; }
    public abstract string SetupPushoverEnabledUnchanged { get; }
    public abstract string SetupSubscriptionKey(bool keyConfigured);
    public abstract string SetupPrice { get; }
    public abstract string SetupInvalidNumber(int min, int max);
    public abstract string SetupCommentsLost { get; }
    public abstract string SetupSecretFileWins(string secretFilePath, string keys);
    public abstract string SetupTelegramSecretFileWins(string secretFilePath, string keys);
    public abstract string SetupConfirmWrite(string path);
    public abstract string SetupAborted { get; }
    public abstract string SetupWritten(string path, string backupPath);
    public abstract string SetupInstallService(string installCommand, bool isWindows);
    public abstract string SetupRestartQuestion { get; }
    public abstract string SetupRestartLater(string restartCommand);
    public abstract string SetupServiceRestarted { get; }
    public abstract string SetupServiceRestartFailed(string restartCommand);
    public abstract string SetupTrialInvitationSent(int chats);
    public abstract string SetupTrialInvitationFailed(string chatId, string reason);

    public abstract string LanguageCode { get; }

    public abstract string SessionReport(ChargingSessionSummary summary);
    public abstract string UnmeasuredSessionNote(TimeSpan unmeasured);
    /// <summary>
    /// Reached only through IndicativeCostClause, which has already dropped a missing price and
    /// sub-cent totals. An implementation therefore always gets a positive price and a metered cost
    /// of at least half a cent, unrounded, and rounds them itself.
    /// </summary>
    protected abstract string IndicativeCost(double pricePerKwh, double meterCost, double vehicleCost);

    /// <summary>
    /// The session's indicative cost at the configured price, or empty when no price is configured or the
    /// metered cost rounds below one cent.
    /// </summary>
    public string IndicativeCostClause(ChargingSessionSummary summary, int pricePerKwhCents)
    {
        // A price of zero or below means no price was configured; the clause then disappears
        // rather than showing a zero cost.
        if (pricePerKwhCents <= 0)
        {
            return string.Empty;
        }

        // The setting is in cents per kWh: 25 becomes 0.25 per kWh.
        double pricePerKwh = pricePerKwhCents / 100d;
        double meterCost = summary.TotalKwh * pricePerKwh;
        // Rounding to the cent with midpoints away from zero keeps the rule the same as what would
        // be displayed. At 25 cents, 0.01 kWh costs 0.0025, which rounds to 0.00 and gives an
        // empty clause, while 0.04 kWh costs exactly 0.01 and keeps it.
        if (Math.Round(meterCost, 2, MidpointRounding.AwayFromZero) < 0.01)
        {
            return string.Empty;
        }

        // The same price is applied twice: to the whole metered energy, and to the part above the
        // baseline that is put down to the vehicle. Only the metered cost decides whether the
        // clause appears, so the vehicle cost passed here may itself be below a cent or zero.
        return IndicativeCost(pricePerKwh, meterCost, summary.AboveBaselineKwh * pricePerKwh);
    }

    public abstract string SolarExportBaselineNote();
    public abstract string LeakOnlyReport(string leakDescription);
    public abstract string MeasuredLeak(BatteryLeak leak);
    public abstract string UnmeasurableLeak(BatteryLeak leak);
    public abstract string UnmeasuredLeakNote(TimeSpan unmeasured);
    /// <summary>
    /// These four subjects and the two stall alerts below are protected because the public choosers
    /// ProtectionAlertSubject and ProtectionStallAlert pick among them, keeping the subject and the
    /// body consistent.
    /// </summary>
    protected abstract string ProtectionNotHoldingSubject { get; }
    protected abstract string PauseNotHonouredSubject { get; }
    protected abstract string ProtectionUnavailableSubject { get; }
    protected abstract string StuckPausedSubject { get; }
    public abstract string SustainedLeakAlert(RecentLeak leak, TimeSpan window);
    protected abstract string UnconfirmedPauseAlert(TimeSpan stalledFor);
    protected abstract string StuckPauseAlert(TimeSpan stalledFor);

    public abstract string BatteryRestoredOnStartupSubject { get; }
    public abstract string BatteryOnSubject { get; }
    public abstract string BatteryOffSubject { get; }
    public abstract string BatteryOffPrecautionSubject { get; }
    public abstract string BatteryPauseFailedSubject { get; }
    public abstract string BatteryResumeFailedSubject { get; }
    public abstract string BatteryStillPausedSubject { get; }
    public abstract string StartupRestoreNotice(int? previousMinSocPercent, int restoredMinSocPercent, int outputLimitWatts);
    public abstract string PrecautionaryPauseNotice(string sourceName, TimeSpan pausedFor);
    public abstract string EvChargeLostToBlindness(string sourceName, TimeSpan blindFor);
    public abstract string PrecautionaryPauseLifted(string sourceName);
    public abstract string EvChargingDetected(double thresholdWatts);
    public abstract string EvChargingStopped(double thresholdWatts);
    public abstract string EvChargingStoppedAfterRetry(double thresholdWatts);
    public abstract string BatteryResumedWithoutEv();
    public abstract string BatteryPauseFailed();
    public abstract string BatteryPauseLevelUnknownSubject { get; }
    public abstract string BatteryPauseLevelUnknown();
    public abstract string BatteryResumeFailed();
    public abstract string DeviceUnreachableSubject { get; }
    public abstract string DeviceRecoveredSubject { get; }
    public abstract string TellarenDeviceName { get; }
    public abstract string DeviceUnreachableNotice(string deviceName, TimeSpan downtime);
    public abstract string DeviceRecoveredNotice(string deviceName, TimeSpan downtime);
    public abstract string BatteriesFullSubject { get; }
    public abstract string BatteriesFullNotice(int levelPercent, int targetPercent);
    public abstract string ResumeNotAppliedSubject { get; }
    public abstract string ResumeNotAppliedAlert(int actualMinSocPercent, int expectedMinSocPercent, int corrections);
    public abstract string ResumeCorrectionSubject { get; }
    public abstract string ResumeCorrectionNotice(int actualMinSocPercent, int expectedMinSocPercent);

    /// <summary>Chooses the alert's subject, so that the subject and the body are in the same language.</summary>
    public string ProtectionAlertSubject(RecentLeak? leak, ProtectionStall? stall)
    {
        // Four outcomes. No leak and a stall that wanted a pause gives the unavailable subject. No
        // leak and either no stall or a stall not wanting a pause gives the stuck-paused subject,
        // including when both arguments are null. A leak with any stall gives the not-holding
        // subject, and a leak alone gives the pause-not-honoured subject.
        return
            leak is null
            ? stall is { PauseWanted: true } ? ProtectionUnavailableSubject : StuckPausedSubject
            : stall is not null ? ProtectionNotHoldingSubject : PauseNotHonouredSubject;
    }

    /// <summary>
    /// The stall must be non-null, since its members are read directly. Its duration goes unchanged
    /// to the chosen language method, which decides how to show it.
    /// </summary>
    public string ProtectionStallAlert(ProtectionStall stall) =>
        stall.PauseWanted ? UnconfirmedPauseAlert(stall.Duration) : StuckPauseAlert(stall.Duration);

    /// <summary>
    /// "1h20" once there is at least an hour, "8min22s" below. Invariant because every caller composes it
    /// into a larger sentence.
    /// </summary>
    public static string FormatDuration(TimeSpan duration) =>
        duration.TotalHours >= 1
            ? System.FormattableString.Invariant($"{(int)duration.TotalHours}h{duration.Minutes:D2}")
            : System.FormattableString.Invariant($"{(int)duration.TotalMinutes}min{duration.Seconds:D2}s");

    /// <summary>
    /// The day/month/year order is fixed for every language. The invariant culture also fixes the
    /// separator, because "/" in a custom format is replaced by the culture's date separator, so 3
    /// April 2025 is always "03/04/2025".
    /// </summary>
    public static string FormatDate(DateTime date) =>
        date.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing date gives an empty string rather than a placeholder, so the surrounding sentence
    /// must read correctly without it.
    /// </summary>
    public static string FormatDate(DateTime? date) => date is { } effective ? FormatDate(effective) : string.Empty;

    /// <summary>Day, month and time of day together.</summary>
    public static string FormatDayAndTime(DateTime date) =>
        date.ToString("dd/MM HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Assembles the update notice line by line, and takes only the structure from here while each
    /// language supplies the wording. With no changelog and no download link the body is seven
    /// lines: intro, blank, nothing-installed notice, blank, release page, blank,
    /// no-further-reminder.
    /// </summary>
    public string UpdateAvailableBody(string latestVersion, string currentVersion, string? changelogVersion, string? changelogText,
        string? downloadUrl, string blogUrl)
    {
        // An empty string in the list becomes a blank line once joined, separating the paragraphs.
        List<string> body = [UpdateAvailableIntro(latestVersion, currentVersion), string.Empty, UpdateInstallsNothing];
        // A null or empty changelog drops the whole section, heading included, so no heading
        // appears without text under it.
        if (!string.IsNullOrEmpty(changelogText))
        {
            body.Add(string.Empty);
            // When the changelog belongs to the latest version, the heading says what is new in
            // it. Otherwise it names the changelog's own version, and a null version there gives
            // an empty string instead of failing. The comparison is ordinal and exact, so "1.2"
            // and "v1.2" count as different.
            body.Add(changelogVersion == latestVersion
                ? WhatsNewIn(latestVersion)
                : ChangelogOfVersion(changelogVersion ?? string.Empty));
            body.Add(changelogText);
        }

        // This blank line is always added, so the link block is separated from whatever came
        // before, whether or not there was a changelog.
        body.Add(string.Empty);
        if (downloadUrl is not null)
        {
            // Only null suppresses the direct-download line; an empty URL still produces it.
            body.Add(DirectDownloadLine(downloadUrl));
        }

        // The release-page line is unconditional, so every notice has at least one link.
        body.Add(ReleasePageLine(blogUrl));
        body.Add(string.Empty);
        body.Add(NoFurtherReminder);
        // Lines are joined with the platform newline here, unlike WeeklySummary, which joins with
        // "\n" on every platform.
        return string.Join(Environment.NewLine, body);
    }

    public abstract string UpdateAvailableSubject(string latestVersion);
    /// <summary>
    /// These pieces are protected because they only make sense inside the body assembled above; the
    /// subject is the one public part.
    /// </summary>
    protected abstract string UpdateAvailableIntro(string latestVersion, string currentVersion);
    protected abstract string UpdateInstallsNothing { get; }
    protected abstract string WhatsNewIn(string version);
    protected abstract string ChangelogOfVersion(string version);
    protected abstract string DirectDownloadLine(string downloadUrl);
    protected abstract string ReleasePageLine(string blogUrl);
    protected abstract string NoFurtherReminder { get; }

    public abstract string LicenseExpiredSubject { get; }
    public abstract string LicenseExpiredNotice();
    public abstract string LicenseSuspendedSubject { get; }
    public abstract string LicenseSuspendedNotice();
    public abstract string LicenseEndingSubject(int daysLeft);
    public abstract string LicenseEndingNotice(DateTime expiresLocal, int daysLeft, RenewalProblem problem, string purchaseUrl);
    public abstract string TrialEndingSubject(int daysLeft);
    public abstract string TrialEndingNotice(DateTime expiresLocal, int daysLeft, bool licenseCommandAvailable, string purchaseUrl);
    public abstract string TrialSetupInvitation(bool commandsEnabled);
    public abstract string ShutdownBatteryRestored();
    public abstract string ShutdownBatteryStillPaused();
    public abstract string ShutdownRestoreNotStarted();
    public abstract string CrashSubject { get; }
    public abstract string EmailAlertTag { get; }
    public abstract string EmailWarningTag { get; }
    public abstract string CrashNotice();
    public abstract string RemoteHelp { get; }
    public abstract string RemoteUnknownCommand { get; }
    public abstract string RemoteCommandTooOld { get; }
    public abstract string RemoteCommandFailed { get; }
    public abstract string RemoteStatus(DaemonStatus status);
    public abstract string RemoteCommandOutcome(ManualCommandOutcome outcome, TimeSpan cooldownRemaining);
    public abstract string RemoteLicenseUsage { get; }
    public abstract string RemoteLicenseActivated(DateTime? expiresLocal);
    public abstract string RemoteLicenseRefused { get; }
    public abstract string RemoteLicenseSuspended { get; }
    public abstract string RemoteLicenseOffline { get; }
    public abstract string RemoteLicenseBusy { get; }
    public abstract string RemoteLicenseNotSaved(string reason);
    public abstract string RemoteLicenseSecretFileWins(string secretFile);
    public abstract string RemoteLicenseMessageKept { get; }
    public abstract string WeeklySummarySubject { get; }

    /// <param name="localZone">The administrator's own zone, in which the period is shown.</param>
    public string WeeklySummary(WeeklyReport report, TimeZoneInfo localZone)
    {
        // The stored instants are treated as UTC whatever Kind they carry. Without SpecifyKind, a
        // value marked Local would make ConvertTimeFromUtc throw, and an Unspecified one would be
        // converted with no check.
        DateTime periodStart = TimeZoneInfo.ConvertTimeFromUtc(
            DateTime.SpecifyKind(report.PeriodStartUtc, DateTimeKind.Utc), localZone);
        DateTime periodEnd = TimeZoneInfo.ConvertTimeFromUtc(
            DateTime.SpecifyKind(report.PeriodEndUtc, DateTimeKind.Utc), localZone);

        // The header comes first, then exactly one charge line and one leak line. A count of zero
        // switches to the "none" sentence instead of reporting zero.
        List<string> lines =
        [
            WeeklyHeader(periodStart, periodEnd),
            report.ChargeCount > 0
                ? WeeklyCharges(report.ChargeCount, report.MeteredKwh, report.VehicleKwh)
                : WeeklyNoCharge,
            report.LeakEpisodes > 0
                ? WeeklyLeaks(report.LeakEpisodes, report.LeakWattHours)
                : WeeklyNoLeak,
        ];
        // Availability is the share of monitored time in which the meter could be read, computed
        // on ticks to avoid TimeSpan rounding: 6 days readable out of 7 monitored gives about
        // 85.7. A zero monitored time gives 0 instead of dividing by zero, which in double
        // arithmetic would produce NaN.
        double availability = report.Monitored > TimeSpan.Zero
            ? (100d * report.MeterReadable.Ticks) / report.Monitored.Ticks
            : 0;
        // The uptime line always appears, even when nothing was monitored, so the reader sees the
        // zero rather than a missing line.
        lines.Add(WeeklyUptime(report.Monitored, report.PeriodLength, availability, report.Paused));
        // Time the program was not running is the period minus the monitored time. A 7-day period
        // with 6 days 22 hours monitored leaves 2 hours, which adds the downtime line; 45 minutes
        // would be left out. If monitored time ever exceeded the period, the negative value would
        // also stay below the threshold.
        TimeSpan notRunning = report.PeriodLength - report.Monitored;
        if (notRunning >= DowntimeWorthSaying)
        {
            lines.Add(WeeklyDowntime(notRunning));
        }

        lines.Add(WeeklyFooter(report.Version));
        // Joined with a bare "\n" on every platform, unlike the update body.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Appends the residual-pause note to a refusal; a refusal ending with <see cref="RefusalUntouchedNote"/>
    /// has that sentence replaced by the note.
    /// </summary>
    public string WithResidualPause(string refusal, ResidualPause residual)
    {
        // A null refusal is rejected at once, before the None check, so it throws even when there
        // is nothing to append.
        ArgumentNullException.ThrowIfNull(refusal);
        if (residual == ResidualPause.None)
        {
            // With no residual pause the refusal is returned as it is, including any untouched
            // note it already ends with.
            return refusal;
        }

        // Lifted is the only value that chooses the lifted note; every other value besides None
        // gets the may-remain note.
        string note = residual == ResidualPause.Lifted ? ResidualPauseLiftedNote : ResidualPauseMayRemainNote;
        // The suffix test is ordinal and exact, so the untouched note must appear at the very end,
        // with the same case and no trailing space, to be replaced.
        if (!refusal.EndsWith(RefusalUntouchedNote, StringComparison.Ordinal))
        {
            // A refusal without that ending keeps all its text and gets the note after a single
            // space.
            return refusal + " " + note;
        }

        // Cutting off exactly the note's length leaves everything before it, including any space
        // that preceded it. A refusal "A " followed by the untouched note becomes "A " followed by
        // the residual note, so the two contradicting sentences never appear together.
        string stem = refusal[..^RefusalUntouchedNote.Length];
        return stem + note;
    }

    /// <summary>
    /// The weekly pieces are protected because WeeklySummary alone decides which of them appear.
    /// The header receives dates already converted to the administrator's zone, never UTC.
    /// </summary>
    protected abstract string WeeklyHeader(DateTime startLocal, DateTime endLocal);
    protected abstract string WeeklyCharges(int count, double meteredKwh, double vehicleKwh);
    protected abstract string WeeklyNoCharge { get; }
    protected abstract string WeeklyLeaks(int episodes, double wattHours);
    protected abstract string WeeklyNoLeak { get; }
    protected abstract string WeeklyUptime(TimeSpan monitored, TimeSpan period, double meterReadablePercent, TimeSpan paused);
    protected abstract string WeeklyDowntime(TimeSpan notRunning);
    protected abstract string WeeklyFooter(string version);

    public abstract string StartupRefusedSubject { get; }
    public abstract string RefusedLicenceUnreadable(string stateDirectory);
    public abstract string RefusedSubscriptionUnverified(string purchaseUrl);
    public abstract string RefusedTrialExpired(string purchaseUrl);
    public abstract string RefusedAccountSuspended { get; }
    public abstract string RefusedIncompleteConfiguration { get; }
    public abstract string RefusedSettingsUnreadable(string reason);
    public abstract string RefusedNoPowerSource { get; }
    public abstract string RefusedMeterCredentials(string meterName);
    public abstract string RefusedInvalidSetting(string key, string requirement, object value);

    /// <summary>
    /// WithResidualPause looks for this exact text at the end of a refusal, so every refusal meant
    /// to end this way must end with this same string in the same language, or the residual note is
    /// added after it instead of replacing it.
    /// </summary>
    public abstract string RefusalUntouchedNote { get; }
    public abstract string ResidualPauseMayRemainNote { get; }
    public abstract string ResidualPauseLiftedNote { get; }

    public abstract string RequirementAboveZero { get; }
    public abstract string RequirementZeroOrMore { get; }
    public abstract string RequirementAboveReleaseHysteresis(double hysteresisWatts);
    public abstract string RequirementAtLeastOne { get; }
    public abstract string RequirementTcpPort { get; }
    public abstract string RequirementHostOrHostPort { get; }
    public abstract string RequirementDischargeFloor { get; }
    public abstract string RequirementHttpUrl { get; }
    public abstract string RequirementUrlWithoutCredentials { get; }
    public abstract string RequirementJsonValuePath(string reason);
    public abstract string RequirementPowerUnit { get; }
    public abstract string RequirementMeterAuthentication { get; }
    public abstract string RequirementRequiredForAuthentication { get; }
    public abstract string RequirementUsernameWithoutColon { get; }
    public abstract string RequirementTokenWithoutWhitespace { get; }
}
