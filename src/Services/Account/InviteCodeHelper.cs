using System;
using System.Text.RegularExpressions;

namespace SydaFen.Services.Account;

/// <summary>
/// Normalizes, validates, and formats Momi invite codes.
/// Normalized codes are 12 uppercase characters using the canonical invite alphabet.
/// </summary>
public static class InviteCodeHelper
{
    private static readonly Regex DisallowedChars = new(@"[\s\-]+", RegexOptions.Compiled);
    /// <summary>
    /// The alphabet leaves out I, L, O, 0 and 1; look-alike characters are rejected rather than
    /// mapped.
    /// </summary>
    private static readonly Regex ValidFormat = new(@"^[ABCDEFGHJKMNPQRSTUVWXYZ23456789]{12}$", RegexOptions.Compiled);

    /// <summary>
    /// Normalizes user input (trims, uppercases, removes dashes and spaces).
    /// Returns null if the length is invalid or the format contains illegal characters.
    /// </summary>
    public static string? Normalize(string? rawCode)
    {
        if (string.IsNullOrWhiteSpace(rawCode))
            return null;

        var cleaned = DisallowedChars.Replace(rawCode.Trim().ToUpperInvariant(), string.Empty);
        
        // The "MD" prefix that Format adds is removed before the length check, so formatted codes
        // normalize back to 12 characters.
        if (cleaned.StartsWith("MD", StringComparison.Ordinal))
        {
            cleaned = cleaned.Substring(2);
        }

        if (cleaned.Length == 12 && ValidFormat.IsMatch(cleaned))
        {
            return cleaned;
        }

        return null;
    }

    /// <summary>
    /// Formats a 12-character normalized invite code into MD-XXXX-XXXX-XXXX.
    /// </summary>
    public static string? Format(string? normalized)
    {
        // Input that is not exactly 12 characters comes back unchanged rather than null.
        if (string.IsNullOrWhiteSpace(normalized) || normalized.Length != 12)
            return normalized;
            
        return $"MD-{normalized.Substring(0, 4)}-{normalized.Substring(4, 4)}-{normalized.Substring(8, 4)}";
    }

    /// <summary>
    /// Masks an email address for local debug/session display.
    /// Example: "john.doe@example.com" -> "j******e@example.com"
    /// </summary>
    public static string MaskEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            return "***";

        var parts = email.Trim().Split('@');
        var localPart = parts[0];
        var domain = parts.Length > 1 ? parts[1] : string.Empty;

        if (localPart.Length <= 1)
            return localPart + "***@" + domain;

        if (localPart.Length == 2)
            return localPart[0] + "*@" + domain;

        var masked = localPart[0] + new string('*', localPart.Length - 2) + localPart[^1];
        return masked + "@" + domain;
    }
}
