using System.Net.Sockets;
using LormeDor.Configuration;
using LormeDor.Services;
using LormeDor.Services.Detection;
using LormeDor.Services.Messages;

namespace LormeDor.Tests;

public sealed class ConfigurationTests
{
    [Theory]
    [InlineData(" http://meter.test:8080/all.json ", true)]
    [InlineData("https://meter.test/", true)]
    [InlineData("http://user:secret@meter.test/", false)]
    [InlineData("ftp://meter.test/", false)]
    [InlineData("/all.json", false)]
    [InlineData(" ", false)]
    public void CustomMeterAcceptsOnlyCredentialFreeHttpUrls(string url, bool accepted)
    {
        Assert.Equal(accepted, CustomMeterConfig.TryParseUrl(url, out var uri));
        Assert.Equal(accepted, uri is not null);
        Assert.Equal(accepted ? uri!.Authority : "", new CustomMeterConfig { Url = url }.Authority);
    }

    [Fact]
    public void CustomMeterFactorAndAuthentication()
    {
        Assert.Equal(-1000, new CustomMeterConfig { Unit = " KW ", InvertSign = true }.Factor);
        Assert.Equal(1, new CustomMeterConfig { Unit = "MW" }.Factor);
        Assert.Equal(CustomMeterAuthentication.Bearer, new CustomMeterConfig { Authentication = " bearer " }.ResolvedAuthentication);
        Assert.Equal(CustomMeterAuthentication.Basic, new CustomMeterConfig { Authentication = "BASIC" }.ResolvedAuthentication);
        Assert.Equal(CustomMeterAuthentication.None, new CustomMeterConfig { Authentication = "Digest" }.ResolvedAuthentication);
        Assert.False(CustomMeterConfig.IsValidAuthentication("Digest"));
    }

    [Fact]
    public void TelegramTargetsComeFromBotsBeforeTheLegacyKeys()
    {
        var config = new TelegramConfig
        {
            CommandsEnabled = true,
            BotToken = "legacy",
            ChatId = "9",
            Bots =
            [
                new TelegramBotConfig(),
                new TelegramBotConfig { Name = "no token", ChatIds = ["1"] },
                new TelegramBotConfig { BotToken = "no chats", ChatIds = [" "] },
                new TelegramBotConfig { BotToken = " token ", ChatIds = [" 1 ", "", "2"], CommandsEnabled = false },
            ],
        };

        Assert.Equal([new("bot#4", "token", "1"), new("bot#4", "token", "2")], config.ResolveTargets());
        Assert.False(config.AnyCommandsEnabled);

        config.Bots.RemoveAt(3);
        Assert.Equal([new TelegramTarget("default", "legacy", "9", true)], config.ResolveTargets());
        config.ChatId = "1; 2;";
        Assert.Equal(2, config.ResolveTargets().Count);
    }

    [Fact]
    public void IndicativeCostNeedsAPriceAndACent()
    {
        var session = new ChargingSessionSummary(0.03, 0.02);

        Assert.Equal("", MessageCatalog.English.IndicativeCostClause(session, new EnergyConfig().PricePerKwhCents));
        Assert.Equal("", MessageCatalog.English.IndicativeCostClause(new ChargingSessionSummary(0.0075, 0.0075), 25));
        Assert.Contains("0.25", MessageCatalog.English.IndicativeCostClause(session, 25));
    }

    [Fact]
    public void TelemetryTagsAndSubscriptionKey()
    {
        Assert.Equal("network", TelemetryErrorClassifier.Classify(new SocketException()));
        Assert.Equal("network", TelemetryErrorClassifier.Classify(new TaskCanceledException()));
        Assert.Equal("unknown", TelemetryErrorClassifier.Classify(new InvalidOperationException("http://secret")));

        var holder = new SubscriptionKeyHolder();
        holder.Set("  key-1 ");
        Assert.Equal("key-1", holder.Key);
        holder.Set(null);
        Assert.Equal("", holder.Key);
    }
}
