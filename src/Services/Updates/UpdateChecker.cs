using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using LormeDor.Configuration;

namespace LormeDor.Services.Updates;

/// <summary>
/// Calls the update-server endpoint (GET /api/updatecheck) and answers
/// whether a newer release is available.
///
/// Platform and architecture are detected at runtime and sent as query
/// parameters (e.g. ?name=LormeDor&amp;platform=windows&amp;architecture=x64).
/// </summary>
public sealed class UpdateChecker
{
    /// <summary>
    /// Shared client with a 2-minute connection lifetime and a 5-second timeout.
    /// HttpClient is thread-safe.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(2)
    })
    {
        // Applies to each request. A timeout surfaces as TaskCanceledException and goes to onError
        // like any other failure.
        Timeout = TimeSpan.FromSeconds(5)
    };

    /// <summary>
    /// Product name sent as the <c>name</c> query parameter.
    /// </summary>
    public string AppName { get; }

    /// <summary>
    /// Endpoint URL of the update check.
    /// </summary>
    public string EndpointUrl { get; }

    /// <summary>Language sent as the <c>lang</c> query parameter.</summary>
    public string Language { get; }

    public UpdateChecker(
        string appName,
        string language = "en",
        string endpointUrl = "https://updates.example/api/updatecheck")
    {
        AppName = appName;
        Language = language;
        EndpointUrl = endpointUrl;
    }

    /// <summary>
    /// Checks whether a newer release is available. Returns <c>null</c> when no update
    /// exists or the check fails; failures are passed to <paramref name="onError"/>.
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync(Action<Exception>? onError = null, CancellationToken ct = default)
    {
        try
        {
            // A non-success status throws HttpRequestException and ends up in onError. No caller
            // context is needed after the await.
            var info = await Http.GetFromJsonAsync<UpdateInfo>(BuildUrl(), ct).ConfigureAwait(false);
            // A JSON null body and updateAvailable false both return null, just like a failed
            // check.
            return info != null && info.UpdateAvailable ? info : null;
        }
        catch (Exception ex)
        {
            onError?.Invoke(ex);
            return null;
        }
    }

    /// <summary>
    /// Builds the request URL: empty values are omitted (a platform query parameter is
    /// never fabricated when detection fails), and the language defaults to <c>en</c>.
    /// </summary>
    private string BuildUrl()
    {
        string? platform;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) platform = "windows";
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) platform = "linux";
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) platform = "macos";
        else platform = null;

        // Only x64 and arm64 are reported. x86, Arm and other architectures omit the parameter.
        string? arch = RuntimeInformation.ProcessArchitecture == Architecture.X64 ? "x64" :
                       RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : null;

        var version = AppIdentity.GetCleanVersion();
        var lang = string.IsNullOrWhiteSpace(Language) ? "en" : Language;

        // Empty values for platform, arch and currentVersion are omitted alike.
        var queryParams = new List<string> { $"name={Uri.EscapeDataString(AppName)}" };
        // Platform and architecture come from fixed literals, so they are not escaped.
        if (platform != null) queryParams.Add($"platform={platform}");
        if (arch != null) queryParams.Add($"architecture={arch}");
        if (!string.IsNullOrEmpty(version)) queryParams.Add($"currentVersion={Uri.EscapeDataString(version)}");
        queryParams.Add($"lang={Uri.EscapeDataString(lang)}");

        // Example:
        // "<endpoint>?name=LormeDor&platform=linux&architecture=arm64&currentVersion=1.4.0&lang=de".
        return $"{EndpointUrl}?{string.Join('&', queryParams)}";
    }
}
