using System.Net.Http.Json;
using System.Text.Json;

namespace LormeDor.Services.BatteryControllers;

/// <summary>
/// The hub over HTTP at its address (host or host:port): GET /status and POST /resume.
/// </summary>
public sealed class TellarenController : ITellarenController
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly string _address;

    public TellarenController(string address)
    {
        _address = address;
    }

    public async Task<TellarenStatus?> GetStatus()
    {
        try
        {
            return await Http.GetFromJsonAsync<TellarenStatus>($"http://{_address}/status");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or UriFormatException)
        {
            return null;
        }
    }

    public async Task ResumeBattery()
    {
        using var response = await Http.PostAsync($"http://{_address}/resume", null);
        response.EnsureSuccessStatusCode();
    }
}
