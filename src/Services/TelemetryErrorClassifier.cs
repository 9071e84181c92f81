using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace LormeDor.Services;

/// <summary>
/// Pure helpers that turn exceptions into telemetry tags.
/// </summary>
public static class TelemetryErrorClassifier
{
    /// <summary>
    /// Maps an exception to a short telemetry tag.
    /// Never includes the exception message (which may contain URLs with query params).
    /// </summary>
    public static string Classify(Exception ex)
    {
        // Type patterns also match derived types. Any other exception, including an
        // AggregateException wrapping a network error, is tagged "unknown".
        return ex switch
        {
            HttpRequestException or TaskCanceledException or SocketException => "network",
            _ => "unknown",
        };
    }
}
