/*
 * Tests how a MessageCatalog is picked from configuration, how a residual-pause note is put into a
 * refusal text, and that the French weekly summary is formatted as expected. The From helper
 * builds a configuration holding only the language key.
 */
using Microsoft.Extensions.Configuration;
using LormeDor.Services;
using LormeDor.Services.Messages;
using LormeDor.Services.Summary;

namespace LormeDor.Tests;

public sealed class MessageCatalogTests
{
    /// <summary>
    /// The value may be null, which tests an unset language.
    /// </summary>
    private static MessageCatalog From(string? language) =>
        MessageCatalog.From(new ConfigurationBuilder().AddInMemoryCollection(
            new Dictionary<string, string?> { [MessageCatalog.ConfigurationKey] = language }).Build());

    [Fact]
    public void LanguageIsChosenByItsCode()
    {
        // "fr-FR" and " FR " both pick the shared French instance, so case and surrounding spaces
        // are ignored. A null value or "fr_FR" falls back to English.
        Assert.Same(MessageCatalog.French, From("fr-FR"));
        Assert.Same(MessageCatalog.French, From(" FR "));
        Assert.Same(MessageCatalog.English, From(null));
        Assert.Same(MessageCatalog.English, From("fr_FR"));
        Assert.Equal(("en", "fr"), (MessageCatalog.English.LanguageCode, MessageCatalog.French.LanguageCode));
    }

    [Theory]
    [InlineData("en")]
    [InlineData("fr")]
    public void ResidualPauseNoteReplacesTheUntouchedNoteOrIsAppended(string language)
    {
        var messages = From(language);
        var refusal = messages.RefusedSubscriptionUnverified("https://buy.test");
        // The refusal text minus its trailing untouched note, cut from the end by the note's
        // length.
        var stem = refusal[..^messages.RefusalUntouchedNote.Length];

        Assert.EndsWith(" " + messages.RefusalUntouchedNote, refusal);
        // Lifted and HandBack replace the trailing note with their own. MayRemain on a text that
        // lacks the note is added after a single space. None returns the very same string
        // instance.
        Assert.Equal(stem + messages.ResidualPauseLiftedNote, messages.WithResidualPause(refusal, ResidualPause.Lifted));
        Assert.Equal(stem + messages.ResidualPauseMayRemainNote, messages.WithResidualPause(refusal, ResidualPause.HandBack));
        Assert.Equal("Other. " + messages.ResidualPauseMayRemainNote, messages.WithResidualPause("Other.", ResidualPause.MayRemain));
        Assert.Same(refusal, messages.WithResidualPause(refusal, ResidualPause.None));
    }

    [Fact]
    public void WeeklySummaryComesOutWholeInFrench()
    {
        var start = new DateTime(2026, 12, 7, 8, 0, 0, DateTimeKind.Utc);
        // A week starting Monday 7 December at 08:00 UTC, with the zone set to UTC so the printed
        // times match.
        var report = new WeeklyReport(start, start.AddDays(7), 3, 42.5, 30.25, 1, 120, TimeSpan.FromDays(6), TimeSpan.FromDays(3), TimeSpan.FromHours(5), "1.2.3");

        var summary = MessageCatalog.French.WeeklySummary(report, TimeZoneInfo.Utc);

        Assert.Equal(6, summary.Split('\n').Length);
        // French formatting shows dates as day/month with a 24-hour time and uses a decimal comma,
        // for example 42.5 printed as "42,50".
        Assert.All(["07/12 08:00", "14/12 08:00", "42,50", "30,25", "50,0", "1.2.3"], part => Assert.Contains(part, summary));
        // No line may be empty or carry leading or trailing spaces.
        Assert.DoesNotContain(summary.Split('\n'), line => line.Length == 0 || line != line.Trim());
    }
}
