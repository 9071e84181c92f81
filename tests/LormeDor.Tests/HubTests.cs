/*
 * Tests lifting a pause left by an earlier run, and restoring the battery at shutdown, against
 * LoopbackHttp; LoopbackHttp records each request as "METHOD path". A PausedStateStore is created
 * over a fresh directory that already holds its file, which marks the leftover pause. Startup
 * recovery goes through StartupRefusalNotice.LiftResidualPauseAsync, and shutdown goes through
 * ShutdownBatteryRestore, whose Outcome is read after RestoreAsync.
 */
using Microsoft.Extensions.Logging.Abstractions;
using LormeDor.Services;
using LormeDor.Services.BatteryControllers;
using static LormeDor.Tests.TestSupport;

namespace LormeDor.Tests;

/// <summary>The pause left by an earlier run, lifted at start and at shutdown through the hub over HTTP.</summary>
public sealed class HubTests
{
    /// <summary>
    /// The body served for GET requests in the shutdown test: a charge level, a minimum, an output
    /// limit of 0 and a home load.
    /// </summary>
    private const string Status = """{"chargePercent":64,"minSocPercent":10,"outputLimitWatts":0,"homeWatts":350}""";

    private static PausedStateStore PausedState()
    {
        var state = NewDirectory();
        // The file is left empty; its presence alone is what the tests check through Exists.
        File.WriteAllText(Path.Combine(state, PausedStateStore.FileName), "");
        return new PausedStateStore(NullLogger<PausedStateStore>.Instance, state);
    }

    /// <summary>
    /// The controller takes "host:port" with no scheme, which is the form LoopbackHttp.Address
    /// provides.
    /// </summary>
    private static StartupPauseRecovery Recovery(PausedStateStore pausedState, string address) =>
        new(pausedState, new TellarenController(address), NullLogger<StartupPauseRecovery>.Instance);

    [Fact]
    public async Task StartupRecoveryLiftsThePauseAndDeletesTheState()
    {
        using var hub = new LoopbackHttp(_ => (200, "{}"));
        var pausedState = PausedState();

        Assert.Equal(ResidualPause.Lifted, await StartupRefusalNotice.LiftResidualPauseAsync(pausedState, Recovery(pausedState, hub.Address)));
        // Exactly one request reaches the hub, a POST to /resume, and the state file is deleted
        // afterwards.
        Assert.Equal(["POST /resume"], hub.Requests);
        Assert.False(pausedState.Exists());
    }

    [Fact]
    public async Task RefusedResumeHandsThePauseBackAndKeepsTheState()
    {
        // The hub answers every request with 500, so the resume is refused and the state file must
        // stay.
        using var hub = new LoopbackHttp(_ => (500, "busy"));
        var pausedState = PausedState();

        Assert.Equal(ResidualPause.HandBack, await StartupRefusalNotice.LiftResidualPauseAsync(pausedState, Recovery(pausedState, hub.Address)));
        Assert.True(pausedState.Exists());
    }

    [Fact]
    public async Task ShutdownRestoreResumesOnTheFirstAttempt()
    {
        // GET requests get the status body and every other request gets an empty JSON object.
        using var hub = new LoopbackHttp(request => (200, request.HttpMethod == "GET" ? Status : "{}"));
        var restore = new ShutdownBatteryRestore(new TellarenController(hub.Address), NullLogger<ShutdownBatteryRestore>.Instance);

        Assert.True(await restore.RestoreAsync());
        Assert.Equal(ShutdownRestoreOutcome.Restored, restore.Outcome);
        // The status is read before the resume is sent, and only one resume is needed.
        Assert.Equal(["GET /status", "POST /resume"], hub.Requests);
    }

    [Fact]
    public async Task ShutdownRestoreWithNoHubFailsWithoutResuming()
    {
        // Nothing listens on this port, so RestoreAsync returns false and the outcome is Failed.
        var restore = new ShutdownBatteryRestore(new TellarenController($"127.0.0.1:{FreePort()}"), NullLogger<ShutdownBatteryRestore>.Instance);

        Assert.False(await restore.RestoreAsync());
        Assert.Equal(ShutdownRestoreOutcome.Failed, restore.Outcome);
    }
}
