/*
 * Shapes the update feed for JSON: the manifest that describes a release, the config that points
 * at it, and the records returned by update checks and downloads.
 */
using System;
using System.Text.Json.Serialization;

namespace SydaFen.Services;

public sealed class UpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("channel")]
    public string Channel { get; set; } = "stable";

    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonPropertyName("releaseNotes")]
    public string ReleaseNotes { get; set; } = string.Empty;

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }

    /// <summary>
    /// Kept as raw text and never parsed into a date here.
    /// </summary>
    [JsonPropertyName("publishedAt")]
    public string? PublishedAt { get; set; }

    /// <summary>Other download locations for the same installer, tried after DownloadUrl.</summary>
    [JsonPropertyName("mirrorUrls")]
    public string[]? MirrorUrls { get; set; }

    /// <summary>
    /// Left null when absent, whereas UpdateConfig.FallbackUrls defaults to an empty array.
    /// </summary>
    [JsonPropertyName("fallbackUrls")]
    public string[]? FallbackUrls { get; set; }
}

public sealed class UpdateConfig
{
    [JsonPropertyName("manifestUrl")]
    public string ManifestUrl { get; set; } = string.Empty;

    [JsonPropertyName("channel")]
    public string Channel { get; set; } = "stable";

    [JsonPropertyName("fallbackUrls")]
    public string[] FallbackUrls { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Checked and HasUpdate are separate flags, so a failed check can still report a Message.
/// </summary>
public sealed record UpdateCheckResult(
    bool Checked,
    bool HasUpdate,
    string CurrentVersion,
    UpdateManifest? Manifest,
    string Message);

public sealed record UpdateDownloadResult(
    bool Success,
    string? InstallerPath,
    string Message);
