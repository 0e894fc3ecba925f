/*
 * Contract for saving, loading and clearing a stored session asynchronously with cancellation;
 * loading may return null, which callers must handle.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SydaFen.Services.Account;

public interface ISecureSessionStore
{
    Task SaveSessionAsync(SupabaseSession session, CancellationToken ct = default);
    Task<SupabaseSession?> LoadSessionAsync(CancellationToken ct = default);
    Task ClearSessionAsync(CancellationToken ct = default);
}
