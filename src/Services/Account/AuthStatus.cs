/*
 * Outcome codes for sign-in and registration, grouped by cause. Success comes first, so a default
 * or unset value reads as success. Values are implicit, so inserting a member shifts every later
 * number.
 */
namespace SydaFen.Services.Account
{
    public enum AuthStatus
    {
        // 成功
        Success,
        PendingEmailVerification,

        // 模式相关
        NotConfigured,

        // 凭据错误
        InvalidCredentials,
        EmailNotConfirmed,

        // 注册相关
        UserAlreadyExists,
        InviteCodeRequired,
        InviteCodeInvalid,
        InviteCodeUsed,
        InviteCodeInUse,
        WeakPassword,

        // 网络错误
        NetworkError,
        Timeout,
        RateLimited,

        // 会员状态错误（M-A.1.1：入场码会员告警路径）
        MembershipExpired,
        MembershipSuspended,
        NoReservation,

        // 未知
        UnknownError
    }
}
