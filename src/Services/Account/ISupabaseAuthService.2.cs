using System;
using System.Threading;
using System.Threading.Tasks;

namespace SydaFen.Services.Account;

/// <summary>Supabase 账户服务接口：会话恢复、注册/登录/登出/找回密码、会员状态。</summary>
public interface ISupabaseAuthService
{
    /// <summary>当前客户端配置。</summary>
    SupabaseConfig? Config { get; }

    /// <summary>当前会话（可为空）。</summary>
    SupabaseSession? CurrentSession { get; }

    /// <summary>当前用户资料（可为空）。</summary>
    UserProfile? CurrentProfile { get; }

    /// <summary>最近一次会员查询结果。</summary>
    MembershipStatus CurrentMembership { get; }

    /// <summary>是否存在本地登录凭据（比 <see cref="IsAuthenticated"/> 范围更大：包含已验证及未验证/临时过期态）。</summary>
    bool HasStoredSession { get; }

    /// <summary>是否已从服务端完成过一次成功校验（Token 有效）。</summary>
    bool SessionValidated { get; }

    /// <summary>是否已完成服务端校验的登录状态（拥有本地 Token 且过去曾成功连通后端）。</summary>
    bool IsAuthenticated { get; }

    /// <summary>状态变化事件。</summary>
    event EventHandler<AuthStateChangedEventArgs>? AuthStateChanged;

    /// <summary>服务启动时恢复登录态。</summary>
    Task<AuthResult> RestoreSessionAsync(CancellationToken ct = default);

    /// <summary>注册账号（邮箱 + 密码 + 邀请码）。</summary>
    Task<AuthResult> SignUpAsync(string email, string password, string inviteCode, CancellationToken ct = default);

    /// <summary>验证注册邮箱验证码。</summary>
    Task<AuthResult> VerifySignupCodeAsync(string email, string code, CancellationToken ct = default);

    /// <summary>重发注册验证码。</summary>
    Task<AuthResult> ResendSignupCodeAsync(string email, CancellationToken ct = default);

    /// <summary>邮箱 + 密码登录。</summary>
    Task<AuthResult> SignInAsync(string email, string password, bool keepSignedIn = true, CancellationToken ct = default);

    /// <summary>登出；可选地撤销远程 refresh token。</summary>
    Task<AuthResult> SignOutAsync(bool revokeRemote = true, CancellationToken ct = default);

    /// <summary>发送密码恢复邮件。</summary>
    Task<AuthResult> RequestPasswordResetAsync(string email, CancellationToken ct = default);

    /// <summary>使用验证码确认密码重置。</summary>
    Task<AuthResult> ConfirmPasswordResetAsync(string email, string code, string newPassword, CancellationToken ct = default);

    /// <summary>当前会话修改密码（需要已登录）。</summary>
    Task<AuthResult> UpdatePasswordAsync(string newPassword, CancellationToken ct = default);

    /// <summary>当前会话修改昵称（需要已登录）。</summary>
    Task<AuthResult> UpdateNicknameAsync(string newNickname, CancellationToken ct = default);

    /// <summary>续期/刷新当前会话。</summary>
    Task<AuthResult> RefreshSessionAsync(CancellationToken ct = default);

    /// <summary>拉取并刷新会员状态。</summary>
    Task<MembershipStatus> GetMembershipAsync(CancellationToken ct = default);

    /// <summary>检查当前用户是否为管理员。</summary>
    Task<bool> CheckIsAdminAsync(CancellationToken ct = default);

    /// <summary>管理员获取控制台统计大盘。</summary>
    Task<AdminStatsResult> AdminGetStatsAsync(CancellationToken ct = default);

    /// <summary>管理员批量生成激活码。</summary>
    Task<System.Collections.Generic.List<AdminGeneratedCode>> AdminGenerateCodesAsync(int count, int durationDays, string? batchLabel = null, CancellationToken ct = default);

    /// <summary>管理员获取激活码列表。</summary>
    Task<System.Collections.Generic.List<AdminCodeItem>> AdminListCodesAsync(int limit = 100, int offset = 0, CancellationToken ct = default);

    /// <summary>管理员强制作废激活码。</summary>
    Task<bool> AdminDisableCodeAsync(string hint, string reason = "管理员后台作废", CancellationToken ct = default);

    /// <summary>管理员修改激活码有效期。</summary>
    Task<bool> AdminUpdateCodeDurationAsync(string hint, int newDuration, CancellationToken ct = default);

    /// <summary>管理员延长激活码或用户的有效期。</summary>
    Task<bool> AdminExtendCodeOrUserAsync(string hint, int addedDays, CancellationToken ct = default);

    /// <summary>管理员按邮箱赠送会员。</summary>
    Task<bool> AdminGrantMembershipByEmailAsync(string email, int durationDays, string note = "管理员后台赠送", CancellationToken ct = default);

    /// <summary>绑定当前设备到账户下的设备列表 (需已登录)。</summary>
    public Task<DeviceVerifyResult> RegisterCurrentDeviceAsync(int maxDevices = 3, CancellationToken ct = default)
        => Task.FromResult(new DeviceVerifyResult { Ok = true, DeviceCount = 1, MaxDevices = maxDevices });

    /// <summary>列出已绑定到当前账户的所有设备信息列表。</summary>
    public Task<System.Collections.Generic.List<BoundDeviceInfo>> ListMyDevicesAsync(CancellationToken ct = default)
        => Task.FromResult(new System.Collections.Generic.List<BoundDeviceInfo>());

    /// <summary>从服务端解绑并删除指定的设备。</summary>
    public Task<bool> RevokeDeviceAsync(string deviceId, CancellationToken ct = default)
        => Task.FromResult(false);

    /// <summary>客户端在线兑换卡密。</summary>
    public Task<RedeemCodeResult> RedeemCodeAsync(string code, CancellationToken ct = default)
        => Task.FromResult(new RedeemCodeResult { Ok = false, Message = "当前环境不支持兑换。" });
}
