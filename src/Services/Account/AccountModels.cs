using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SydaFen.Services.Account;

/// <summary>Token pair the auth server issues (/auth/v1/token, /verify), plus local bookkeeping.</summary>
public sealed class SupabaseSession
{
    [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
    [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
    [JsonPropertyName("expires_in")] public long? ExpiresIn { get; set; }
    /// <summary>Unix seconds.</summary>
    [JsonPropertyName("expires_at")] public long? ExpiresAt { get; set; }
    [JsonPropertyName("token_type")] public string? TokenType { get; set; }
    [JsonPropertyName("user")] public SupabaseUser? User { get; set; }

    /// <summary>When "keep me signed in" started; a remembered login lasts 7 days.</summary>
    public DateTimeOffset? RememberedAtUtc { get; set; }
    /// <summary>Membership expiry in local clock terms, for the offline checks.</summary>
    public DateTimeOffset? MembershipExpiresAtUtc { get; set; }

    [JsonIgnore]
    public bool IsExpired => ExpiresAt is { } at && DateTimeOffset.UtcNow >= DateTimeOffset.FromUnixTimeSeconds(at).AddSeconds(-60);

    public bool IsRememberedLoginExpired(DateTimeOffset nowUtc) => RememberedAtUtc is { } at && nowUtc - at > TimeSpan.FromDays(7);

    public bool IsCachedMembershipExpired(DateTimeOffset nowUtc) => MembershipExpiresAtUtc is { } at && nowUtc >= at;
}

public sealed class SupabaseUser
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("user_metadata")] public Dictionary<string, object?>? UserMetadata { get; set; }

    [JsonIgnore]
    public string? DisplayNickname =>
        UserMetadata != null && UserMetadata.TryGetValue("nickname", out var v) && !string.IsNullOrWhiteSpace(v?.ToString())
            ? v!.ToString()
            : null;
}

/// <summary>A row of public.profiles.</summary>
public sealed class UserProfile
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("nickname")] public string? Nickname { get; set; }
    [JsonPropertyName("updated_at")] public DateTimeOffset? UpdatedAt { get; set; }
}

/// <summary>Answer of rpc/get_my_membership.</summary>
public sealed class MembershipStatus
{
    [JsonPropertyName("state")] public string State { get; set; } = "none";
    [JsonPropertyName("tier")] public string? Tier { get; set; }
    [JsonPropertyName("starts_at")] public DateTimeOffset? StartsAt { get; set; }
    [JsonPropertyName("expires_at")] public DateTimeOffset? ExpiresAt { get; set; }
    [JsonPropertyName("server_now")] public DateTimeOffset? ServerNow { get; set; }

    [JsonIgnore] public DateTimeOffset? CheckedAtLocal { get; set; }
    [JsonIgnore] public bool IsOfflineGrace { get; set; }

    [JsonIgnore] public bool IsActive => State == "active";

    [JsonIgnore]
    public TimeSpan Remaining
    {
        get
        {
            if (ExpiresAt == null) return TimeSpan.Zero;
            var left = MembershipTimeHelper.GetRemainingSigned(ExpiresAt.Value, ServerNow, CheckedAtLocal, DateTimeOffset.Now);
            return left > TimeSpan.Zero ? left : TimeSpan.Zero;
        }
    }

    /// <summary>Expiry moved into this machine's clock (by the server offset seen at check time).</summary>
    public DateTimeOffset? GetLocalExpiryTime()
    {
        if (ExpiresAt == null) return null;
        var offset = ServerNow is { } server && CheckedAtLocal is { } local ? server - local : TimeSpan.Zero;
        return (ExpiresAt.Value - offset).ToLocalTime();
    }
}

public static class MembershipTimeHelper
{
    /// <summary>Time left, negative once expired, measured on the server's clock as estimated at nowLocal.</summary>
    public static TimeSpan GetRemainingSigned(DateTimeOffset expiresAt, DateTimeOffset? serverNow, DateTimeOffset? checkedAtLocal, DateTimeOffset nowLocal)
    {
        var serverEstimate = serverNow is { } server && checkedAtLocal is { } local ? server + (nowLocal - local) : nowLocal;
        return expiresAt - serverEstimate;
    }

    /// <summary>Drops negative parts and carries whole days out of hours and minutes.</summary>
    public static (int Days, int Minutes) NormalizeDuration(int days, int hours, int minutes)
    {
        long total = Math.Max(0, days) * 1440L + Math.Max(0, hours) * 60L + Math.Max(0, minutes);
        return ((int)(total / 1440), (int)(total % 1440));
    }

    public static string FormatRemainingDuration(TimeSpan remaining)
    {
        if (remaining <= TimeSpan.Zero) return "已到期";
        if (remaining.TotalDays >= 1) return $"{(int)remaining.TotalDays} 天 {remaining.Hours} 小时";
        if (remaining.TotalHours >= 1) return $"{remaining.Hours} 小时 {remaining.Minutes} 分钟";
        return $"{Math.Max(1, remaining.Minutes)} 分钟";
    }
}

public sealed class AuthResult
{
    public AuthStatus Status { get; init; }
    public string Message { get; init; } = string.Empty;
    public SupabaseUser? User { get; init; }
    public SupabaseSession? Session { get; init; }
    public UserProfile? Profile { get; init; }
    public MembershipStatus? Membership { get; init; }

    public bool IsSuccess => Status == AuthStatus.Success;

    public static AuthResult Ok(string message, SupabaseUser? user = null, SupabaseSession? session = null,
        UserProfile? profile = null, MembershipStatus? membership = null)
        => new() { Status = AuthStatus.Success, Message = message, User = user, Session = session, Profile = profile, Membership = membership };

    public static AuthResult Fail(AuthStatus status, string message) => new() { Status = status, Message = message };

    public static AuthResult PendingVerification(string message, SupabaseUser? user = null)
        => new() { Status = AuthStatus.PendingEmailVerification, Message = message, User = user };
}

public sealed class AuthStateChangedEventArgs : EventArgs
{
    public AuthStateChangedEventArgs(bool isAuthenticated, bool sessionValidated, SupabaseUser? user, UserProfile? profile,
        MembershipStatus? membership, AuthRevocationReason revocationReason, string? noticeMessage, bool canRedeemRenewal)
    {
        IsAuthenticated = isAuthenticated;
        SessionValidated = sessionValidated;
        User = user;
        Profile = profile;
        Membership = membership;
        RevocationReason = revocationReason;
        NoticeMessage = noticeMessage;
        CanRedeemRenewal = canRedeemRenewal;
    }

    public bool IsAuthenticated { get; }
    public bool SessionValidated { get; }
    public SupabaseUser? User { get; }
    public UserProfile? Profile { get; }
    public MembershipStatus? Membership { get; }
    public AuthRevocationReason RevocationReason { get; }
    public string? NoticeMessage { get; }
    public bool CanRedeemRenewal { get; }
}

public sealed class RedeemCodeResult
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
}

/// <summary>Answer of rpc/register_or_verify_device.</summary>
public sealed class DeviceVerifyResult
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("device_count")] public int DeviceCount { get; set; }
    [JsonPropertyName("max_devices")] public int MaxDevices { get; set; }
}

/// <summary>A row of rpc/list_my_devices.</summary>
public sealed class BoundDeviceInfo
{
    [JsonPropertyName("device_id")] public string DeviceId { get; set; } = string.Empty;
    [JsonPropertyName("device_name")] public string? DeviceName { get; set; }
    [JsonPropertyName("last_seen_at")] public DateTimeOffset? LastSeenAt { get; set; }
}

/// <summary>Answer of rpc/admin_query_stats.</summary>
public sealed class AdminStatsResult
{
    [JsonPropertyName("total_users")] public int TotalUsers { get; set; }
    [JsonPropertyName("active_members")] public int ActiveMembers { get; set; }
    [JsonPropertyName("total_codes")] public int TotalCodes { get; set; }
    [JsonPropertyName("unused_codes")] public int UnusedCodes { get; set; }
}

/// <summary>A row of rpc/admin_generate_codes.</summary>
public sealed class AdminGeneratedCode
{
    [JsonPropertyName("code")] public string Code { get; set; } = string.Empty;
    [JsonPropertyName("duration_days")] public int DurationDays { get; set; }
}

/// <summary>A row of rpc/admin_list_codes.</summary>
public sealed class AdminCodeItem
{
    [JsonPropertyName("code_hint")] public string CodeHint { get; set; } = string.Empty;
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("duration_days")] public int DurationDays { get; set; }
    [JsonPropertyName("used_by_email")] public string? UsedByEmail { get; set; }
    [JsonPropertyName("expires_at")] public DateTimeOffset? ExpiresAt { get; set; }
    [JsonIgnore] public DateTimeOffset CheckedAtLocal { get; set; }
}
