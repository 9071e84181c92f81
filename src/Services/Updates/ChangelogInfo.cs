using System.Text.Json.Serialization;

namespace LormeDor.Services.Updates;

/// <summary>
/// Changelog part of the update server's answer.
/// </summary>
public sealed class ChangelogInfo
{
    /// <summary>Version the changelog describes.</summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    /// <summary>Language of the changelog text.</summary>
    [JsonPropertyName("language")]
    public string Language { get; set; } = "";

    /// <summary>Changelog text.</summary>
    [JsonPropertyName("text")]
    public string Text { get; set; } = "";
}
