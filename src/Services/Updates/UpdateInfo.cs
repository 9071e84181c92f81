using System;
using System.Text.Json.Serialization;

namespace LormeDor.Services.Updates;

/// <summary>
/// Response shape of the update server (GET /api/updatecheck).
/// </summary>
public sealed class UpdateInfo
{
    /// <summary>The queried platform (e.g. "windows").</summary>
    [JsonPropertyName("platform")]
    public string Platform { get; set; }

    /// <summary>The queried architecture ("x64").</summary>
    [JsonPropertyName("architecture")]
    public string Architecture { get; set; }

    /// <summary>Version the client reported it is running.</summary>
    [JsonPropertyName("currentVersion")]
    public string CurrentVersion { get; set; }

    /// <summary>True when a newer version than currentVersion exists.</summary>
    [JsonPropertyName("updateAvailable")]
    public bool UpdateAvailable { get; set; }

    /// <summary>Product name.</summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>Newest available version.</summary>
    [JsonPropertyName("latestVersion")]
    public string LatestVersion { get; set; } = "";

    /// <summary>Release date (UTC).</summary>
    [JsonPropertyName("releaseDate")]
    public DateTime ReleaseDate { get; set; }

    /// <summary>Release notes page.</summary>
    [JsonPropertyName("blogPageUrl")]
    public string BlogPageUrl { get; set; } = "";

    /// <summary>Download page of the asset.</summary>
    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = "";

    /// <summary>Download size in bytes (0 = unknown).</summary>
    [JsonPropertyName("fileSizeBytes")]
    public long FileSizeBytes { get; set; }

    /// <summary>Changelog of the release.</summary>
    [JsonPropertyName("changelog")]
    public ChangelogInfo Changelog { get; set; }
}
