/*
 * Validates and normalizes user-entered invite codes, formats them back into a grouped display
 * form, and masks email addresses for display. Normalize is the gate: it yields either a bare
 * 12-character code or null, and Format expects that output.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace SydaFen.Services.Account;

/// <summary>邀请码格式校验（12 位大写字母数字，分组命名 MD-XXXX-XXXX-XXXX）。</summary>
public static class InviteCodeHelper
{
    private static readonly Regex DisallowedChars = new Regex("[\\s\\-]+", RegexOptions.Compiled);

    // 12-char code, no ambiguous characters (0/O, 1/I/L excluded).
    private static readonly Regex ValidFormat = new Regex(
        "^[ABCDEFGHJKMNPQRSTUVWXYZ23456789]{12}$", RegexOptions.Compiled);

    /// <summary>规范化输入码，去除多余空格、破折号，并大写转换。</summary>
    /// <returns>格式合法返回规范化码，否则返回 null。</returns>
    public static string? Normalize(string? rawCode)
    {
        if (string.IsNullOrWhiteSpace(rawCode)) return null;
        // Example: " md-abcd efgh-jkmn " becomes "MDABCDEFGHJKMN", and the prefix strip then
        // leaves "ABCDEFGHJKMN", which passes.
        var normalized = DisallowedChars.Replace(rawCode!.Trim().ToUpperInvariant(), string.Empty);
        if (normalized.StartsWith("MD", StringComparison.Ordinal)) normalized = normalized.Substring(2);
        return normalized.Length == 12 && ValidFormat.IsMatch(normalized) ? normalized : null;
    }

    /// <summary>格式化输出码为 MD-XXXX-XXXX-XXXX。</summary>
    public static string? Format(string? normalized)
    {
        // Anything not exactly 12 characters, including null, is returned unchanged rather than
        // formatted.
        if (string.IsNullOrWhiteSpace(normalized) || normalized!.Length != 12) return normalized;
        return $"MD-{normalized.Substring(0,4)}-{normalized.Substring(4,4)}-{normalized.Substring(8,4)}";
    }

    /// <summary>对邮箱进行脱敏处理用于 UI 显示（如 a*****v@qq.com）。</summary>
    public static string MaskEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email) || !email!.Contains('@')) return "***";
        var parts = email.Trim().Split('@');
        var local = parts[0];
        var domain = parts.Length > 1 ? parts[1] : string.Empty;
        // An empty local part, as in "@x.com", yields "***@x.com".
        if (local.Length <= 1) return $"{local}***@{domain}";
        if (local.Length == 2) return $"{local[0]}*@{domain}";
        return $"{local[0]}{new string('*', local.Length - 2)}{local[^1]}@{domain}";
    }
}
