using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SydaFen.Services.Account;

/// <summary>
/// Service interface for Supabase email/password account authentication, subscription validation, and admin operations.
/// </summary>
public interface ISupabaseAuthService
{
    /// <summary>
    /// Members with bodies below are defaults. An implementer that does not override them reports
    /// no offline grace and no revocation reason. It accepts device registration as one device,
    /// lists no devices, refuses device revocation and refuses redemption.
    /// </summary>
    SupabaseConfig Config { get; }
    /// <summary>
    /// IsSignedIn only needs a non-empty AccessToken, so a user can be signed in while
    /// IsAuthenticated is false, for example with expired membership.
    /// </summary>
    SupabaseSession? CurrentSession { get; }
    UserProfile? CurrentProfile { get; }
    /// <summary>
    /// CanRedeemCurrentSession matches State "expired" case-insensitively, and HasActiveEntitlement
    /// simply mirrors IsAuthenticated.
    /// </summary>
    MembershipStatus CurrentMembership { get; }

    /// <summary>
    /// Whether a session token exists in the secure store (but may not be validated yet).
    /// </summary>
    bool HasStoredSession { get; }

    /// <summary>
    /// Whether the current session has had its access token validated/refreshed against Supabase this app run.
    /// </summary>
    bool SessionValidated { get; }

    /// <summary>
    /// Whether the user is authenticated and has an active membership.
    /// </summary>
    bool IsAuthenticated { get; }

    /// <summary>
    /// Whether there's an authenticated account session, even if validation is pending or membership is expired.
    /// </summary>
    bool IsSignedIn => CurrentSession != null && !string.IsNullOrEmpty(CurrentSession.AccessToken);

    /// <summary>
    /// Whether MomiDesk Pro functionality (cloud sync, etc.) should be enabled.
    /// </summary>
    bool HasActiveEntitlement => IsAuthenticated;

    /// <summary>
    /// Whether the signed-in account can redeem a new invite code.
    /// </summary>
    bool CanRedeemCurrentSession => IsSignedIn && string.Equals(CurrentMembership?.State, "expired", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether the current session has a service-downtime grace window.
    /// </summary>
    bool IsOfflineGraceSession => false;

    /// <summary>
    /// Last reason why the current session was treated as revoked.
    /// </summary>
    AuthRevocationReason LastRevocationReason => AuthRevocationReason.None;

    /// <summary>
    /// Optional human-friendly notice for the last auth validation result.
    /// </summary>
    string? LastAuthNotice => null;

    /// <summary>
    /// Last admin operation error message, if any.
    /// </summary>
    string? LastAdminError => null;

    /// <summary>
    /// Event raised when the authentication state changes (sign in, sign out, membership expires).
    /// </summary>
    event EventHandler<AuthStateChangedEventArgs>? AuthStateChanged;

    /// <summary>
    /// Validates the stored refresh token if present, refreshing the access token and loading membership.
    /// If the token file is missing or unrestorable, the app stays in Login state.
    /// First launch with no stored session also lands here; runtime validation happens on the consuming login screen.
    /// </summary>
    Task<AuthResult> RestoreSessionAsync(CancellationToken ct = default);

    /// <summary>
    /// Signs up with a new email, password, and optional invite code.
    /// The invite code is saved in the profile's pending_invite_code field;
    /// the membership redemption is completed automatically by SQL trigger upon user confirmation.
    /// </summary>
    Task<AuthResult> SignUpAsync(string email, string password, string? inviteCode, CancellationToken ct = default);

    /// <summary>
    /// Verifies the 6-digit signup confirmation code sent by email.
    /// Completes signup when Supabase returns no session under email confirmation.
    /// </summary>
    Task<AuthResult> VerifySignupCodeAsync(string email, string code, CancellationToken ct = default);

    /// <summary>
    /// Resends the signup confirmation email.
    /// </summary>
    Task<AuthResult> ResendSignupCodeAsync(string email, CancellationToken ct = default);

    /// <summary>
    /// Signs in via email and password, validates email confirmation and profile/membership.
    /// </summary>
    Task<AuthResult> SignInAsync(string email, string password, bool keepSignedIn = true, CancellationToken ct = default);

    /// <summary>
    /// Signs out the current user, optionally revoking remote refresh tokens.
    /// </summary>
    Task<AuthResult> SignOutAsync(bool revokeRemote = true, CancellationToken ct = default);

    /// <summary>
    /// Requests a 6-digit password reset email.
    /// </summary>
    Task<AuthResult> RequestPasswordResetAsync(string email, CancellationToken ct = default);

    /// <summary>
    /// Verifies a 6-digit password reset email code and signs in with a recovery session.
    /// Completes reset when Supabase returns an access token.
    /// </summary>
    Task<AuthResult> ConfirmPasswordResetAsync(string email, string code, string newPassword, CancellationToken ct = default);

    /// <summary>
    /// Updates the user's password while signed in.
    /// </summary>
    Task<AuthResult> UpdatePasswordAsync(string newPassword, CancellationToken ct = default);

    /// <summary>
    /// Updates the user's display nickname.
    /// </summary>
    Task<AuthResult> UpdateNicknameAsync(string newNickname, CancellationToken ct = default);

    /// <summary>
    /// Manually refreshes the session token.
    /// </summary>
    Task<AuthResult> RefreshSessionAsync(CancellationToken ct = default);

    /// <summary>
    /// Loads the current user's membership status.
    /// </summary>
    Task<MembershipStatus> GetMembershipAsync(CancellationToken ct = default);

    /// <summary>
    /// Checks if the current authenticated user is an admin.
    /// </summary>
    Task<bool> CheckIsAdminAsync(CancellationToken ct = default);

    /// <summary>
    /// Force refetch membership (async) to check server status now.
    /// </summary>
    Task CheckMembershipNowAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// Fetches admin dashboard stats (users, memberships, logs).
    /// </summary>
    Task<AdminStatsResult> AdminGetStatsAsync(CancellationToken ct = default);

    /// <summary>
    /// Batch generates plain-text invite codes.
    /// </summary>
    Task<List<AdminGeneratedCode>> AdminGenerateCodesAsync(int count, int durationDays, string? batchLabel = null, CancellationToken ct = default);

    /// <summary>
    /// Batch generates plain-text invite codes with week, day, and minute support.
    /// </summary>
    Task<List<AdminGeneratedCode>> AdminGenerateCodesAsync(int count, int durationDays, int durationMinutes, string? batchLabel = null, CancellationToken ct = default)
    {
        // Any non-zero minute count, negative included, is refused. Zero forwards to the day-only
        // overload, so implementers need to supply only that one.
        if (durationMinutes != 0)
            throw new NotSupportedException("Current auth service does not support minute-level code generation.");
        return AdminGenerateCodesAsync(count, durationDays, batchLabel, ct);
    }

    /// <summary>
    /// Lists admin generated invite codes.
    /// </summary>
    Task<List<AdminCodeItem>> AdminListCodesAsync(int limit = 100, int offset = 0, CancellationToken ct = default);

    /// <summary>
    /// Disables a specific code or membership.
    /// </summary>
    Task<bool> AdminDisableCodeAsync(string hint, string reason = "管理员后台作废", CancellationToken ct = default);

    /// <summary>
    /// Updates an unused invite code's duration.
    /// </summary>
    Task<bool> AdminUpdateCodeDurationAsync(string hint, int newDuration, CancellationToken ct = default);

    /// <summary>
    /// Extends the expiration date of a code or user.
    /// </summary>
    Task<bool> AdminExtendCodeOrUserAsync(string hint, int addedDays, CancellationToken ct = default);

    /// <summary>
    /// Grants a compensation membership (订阅赠送) to a specific user by email.
    /// </summary>
    Task<bool> AdminGrantMembershipByEmailAsync(string email, int durationDays, string note = "管理员后台赠送", CancellationToken ct = default);

    /// <summary>
    /// Registers the current physical Windows device with the account.
    /// </summary>
    Task<DeviceVerifyResult> RegisterCurrentDeviceAsync(int maxDevices = 3, CancellationToken ct = default)
        => Task.FromResult(new DeviceVerifyResult { Ok = true, DeviceCount = 1, MaxDevices = maxDevices });

    /// <summary>
    /// Lists all physical Windows devices bound to the account.
    /// </summary>
    Task<List<BoundDeviceInfo>> ListMyDevicesAsync(CancellationToken ct = default)
        => Task.FromResult(new List<BoundDeviceInfo>());

    /// <summary>
    /// Revokes a device by its 64-hex DeviceId.
    /// </summary>
    Task<bool> RevokeDeviceAsync(string deviceId, CancellationToken ct = default)
        => Task.FromResult(false);

    /// <summary>
    /// Redeems a plain-text invite code via the Supabase RPC 'redeem_invite_code'.
    /// </summary>
    Task<RedeemCodeResult> RedeemCodeAsync(string code, CancellationToken ct = default)
        => Task.FromResult(new RedeemCodeResult { Ok = false, Message = "当前环境不支持兑换。" });
}
