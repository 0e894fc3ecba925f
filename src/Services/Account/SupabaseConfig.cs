using System;
using System.IO;
using System.Text.Json;

namespace SydaFen.Services.Account;

/// <summary>
/// Where the account server lives: read from supabase.json beside the executable. Without that
/// file (or with a blank Url/AnonKey) the service reports NotConfigured and the sign-in gate stays up.
/// </summary>
public sealed class SupabaseConfig
{
    public const string FileName = "supabase.json";

    public string Url { get; set; } = string.Empty;
    public string FallbackUrl { get; set; } = string.Empty;
    public string AnonKey { get; set; } = string.Empty;
    public int TimeoutSeconds { get; set; } = 15;

    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(AnonKey)
        && Uri.TryCreate(Url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    /// <summary>Reads the config file; a missing or malformed file gives an unconfigured instance.</summary>
    public static SupabaseConfig Load(string? path = null)
    {
        path ??= Path.Combine(AppContext.BaseDirectory, FileName);
        try
        {
            if (File.Exists(path))
            {
                return JsonSerializer.Deserialize<SupabaseConfig>(File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new SupabaseConfig();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }
        return new SupabaseConfig();
    }
}
