using System.Threading;
using System.Threading.Tasks;

namespace SydaFen.Services.Account
{
    /// <summary>
    /// v2 桌面端 session 加密存储抽象（spec §11.1）。
    ///
    /// 存储路径：
    /// - v1（Tauri）：%AppData%\momimark\desktop-app\data.db（SQLite）
    /// - v2（桌面端）：%LocalAppData%\SydaFen\session.bin（AES-256-GCM 加密）
    ///
    /// 实现类：<see cref="SecureAesGcmSessionStore"/> —— DPAPI 密钥 + AES-GCM 加密 + 原子替换。
    /// </summary>
    public interface ISecureSessionStore
    {
        /// <summary>
        /// Saving replaces any session stored before; there is one slot per store.
        /// </summary>
        Task SaveSessionAsync(SupabaseSession session, CancellationToken ct = default);
        /// <summary>
        /// A null result means no session is available, and callers must handle it.
        /// </summary>
        Task<SupabaseSession?> LoadSessionAsync(CancellationToken ct = default);
        /// <summary>
        /// Removes the stored session so that the next load finds none.
        /// </summary>
        Task ClearSessionAsync(CancellationToken ct = default);
    }
}
