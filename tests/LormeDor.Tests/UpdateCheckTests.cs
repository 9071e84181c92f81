/*
 * Starts and stops UpdateCheckService as a hosted service against LoopbackHttp, which serves an
 * update-check JSON answer. The first test mails a netDumbster server, and the second logs through
 * a recording logger. Each test points XDG_DATA_HOME at a new directory, so a marker from another
 * run does not affect it. The first test shows that the marker file written in the app data
 * directory stops a second service instance from announcing the same version again. The second
 * test shows that a notice refused by a disabled channel is logged as not taken, never as sent.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using netDumbster.smtp;
using LormeDor.Configuration;
using LormeDor.Services.Messages;
using LormeDor.Services.Updates;
using static LormeDor.Tests.TestSupport;

namespace LormeDor.Tests;

public sealed class UpdateCheckTests
{
    [Fact]
    public async Task NewVersionIsAnnouncedOnceAcrossRestarts()
    {
        // Gives this test its own XDG_DATA_HOME before any service is created.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewDirectory());
        using var smtp = SimpleSmtpServer.Start(FreePort());
        using var server = new LoopbackHttp(_ => (200, """
            {"updateAvailable":true,"latestVersion":"9.9.9","downloadUrl":"https://get.test/9.9.9",
             "changelog":{"version":"9.9.9","language":"en","text":"Faster start"}}
            """));
        var config = Options.Create(new UpdateConfig { Endpoint = $"http://{server.Address}/api/updatecheck" });
        var channel = Channel(Settings(smtp.Configuration.Port));

        // Two runs, each with a new service instance, stand for two restarts that share one data
        // directory.
        for (var run = 0; run < 2; run++)
        {
            using var service = new UpdateCheckService(config, channel, NullLogger<UpdateCheckService>.Instance, MessageCatalog.English);
            await service.StartAsync(CancellationToken.None);
            // Polls every 50 ms, for at most 100 rounds (5 s), until this run's request has
            // reached the server.
            for (var wait = 0; wait < 100 && server.Requests.Count <= run; wait++) await Task.Delay(50);
            // Leaves time for the work that follows the response before the service is stopped.
            await Task.Delay(300);
            await service.StopAsync(CancellationToken.None);
        }

        // One check per run, and the query carries the catalog's language code.
        Assert.Equal(2, server.Requests.Count);
        Assert.Contains("lang=en", server.Requests[0]);
        // Only the first run mails; the second finds the version already announced.
        Assert.Equal(MessageCatalog.English.UpdateAvailableSubject("9.9.9"), Assert.Single(smtp.ReceivedEmail).Subject);
        // The marker file holds the announced version string.
        Assert.Equal("9.9.9", File.ReadAllText(Path.Combine(AppIdentity.GetAppDataDirectory(), ".update-notified")));
    }

    [Fact]
    public async Task NoticeNoChannelTookIsNotLoggedAsSent()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewDirectory());
        using var server = new LoopbackHttp(_ => (200, """{"updateAvailable":true,"latestVersion":"9.9.9"}"""));
        var log = new RecordingLogger();
        var config = Options.Create(new UpdateConfig { Endpoint = $"http://{server.Address}/api/updatecheck" });
        // The channel is built with Enabled false, so it takes no notice.
        using var service = new UpdateCheckService(config, Channel(Settings(FreePort(), enabled: false)), log, MessageCatalog.English);

        await service.StartAsync(CancellationToken.None);
        // Waits up to 5 s for any log line mentioning the update notice.
        for (var wait = 0; wait < 100 && !log.Lines.Any(line => line.Contains("update notice")); wait++) await Task.Delay(50);
        await service.StopAsync(CancellationToken.None);

        Assert.Contains("No channel took the update notice for version 9.9.9", log.Lines);
        Assert.DoesNotContain(log.Lines, line => line.StartsWith("Update notice sent"));
    }

    private sealed class RecordingLogger : ILogger<UpdateCheckService>
    {
        /// <summary>
        /// A concurrent queue, because the service logs from its own task while the test reads the
        /// lines.
        /// </summary>
        public System.Collections.Concurrent.ConcurrentQueue<string> Lines { get; } = new();
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter) => Lines.Enqueue(formatter(state, exception));
    }
}
