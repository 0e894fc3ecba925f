/*
 * Result and reason codes for the account flow: AuthStatus covers the success and failure outcomes
 * of authentication, AdminCodeRemainingKind grades an admin code's remaining term, and
 * AuthRevocationReason records why a session ended.
 */
using System.Text.Json.Serialization;

namespace SydaFen.Services.Account;

public enum AuthStatus
{
    Success,
    PendingEmailVerification,
    NotConfigured,
    InvalidCredentials,
    EmailNotConfirmed,
    UserAlreadyExists,
    InviteCodeRequired,
    InviteCodeInvalid,
    InviteCodeUsed,
    InviteCodeInUse,
    WeakPassword,
    NetworkError,
    Timeout,
    RateLimited,
    MembershipExpired,
    MembershipSuspended,
    NoReservation,
    SessionExpired,
    DeviceLimitExceeded,
    UnknownError
}

public enum AdminCodeRemainingKind
{
    None = 0,
    Active,
    ExpiringSoon,
    Expired,
    Suspended,
    ReservedLock
}

public enum AuthRevocationReason
{
    /// <summary>
    /// None is pinned to 0, the enum's default value, so an unset reason reads as None.
    /// </summary>
    None = 0,
    SignedOut,
    MembershipExpired,
    MembershipSuspended,
    NoMembership,
    RememberedLoginExpired,
    OfflineGraceExpired,
    ClockTampered,
    DeviceLimitExceeded,
    /// <summary>The account panel's name for SignedOut.</summary>
    UserSignedOut = SignedOut
}
