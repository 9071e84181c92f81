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
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewDirectory());
        using var smtp = SimpleSmtpServer.Start(FreePort());
        using var server = new LoopbackHttp(_ => (200, """
            {"updateAvailable":true,"latestVersion":"9.9.9","downloadUrl":"https://get.test/9.9.9",
             "changelog":{"version":"9.9.9","language":"en","text":"Faster start"}}
            """));
        var config = Options.Create(new UpdateConfig { Endpoint = $"http://{server.Address}/api/updatecheck" });
        var channel = Channel(Settings(smtp.Configuration.Port));

        for (var run = 0; run < 2; run++)
        {
            using var service = new UpdateCheckService(config, channel, NullLogger<UpdateCheckService>.Instance, MessageCatalog.English);
            await service.StartAsync(CancellationToken.None);
            for (var wait = 0; wait < 100 && server.Requests.Count <= run; wait++) await Task.Delay(50);
            await Task.Delay(300);
            await service.StopAsync(CancellationToken.None);
        }

        Assert.Equal(2, server.Requests.Count);
        Assert.Contains("lang=en", server.Requests[0]);
        Assert.Equal(MessageCatalog.English.UpdateAvailableSubject("9.9.9"), Assert.Single(smtp.ReceivedEmail).Subject);
        Assert.Equal("9.9.9", File.ReadAllText(Path.Combine(AppIdentity.GetAppDataDirectory(), ".update-notified")));
    }
}
