/*
 * Keeps one serialized SupabaseSession on disk, encrypted with Windows DPAPI for the current
 * Windows user. SaveSessionAsync turns it into JSON, protects it with Entropy and replaces the
 * file through a temporary copy. LoadSessionAsync reverses those steps and falls back to
 * LegacyEntropy. Any file it cannot read is deleted through ClearSessionAsync, so callers get
 * either a session or null.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SydaFen.Services.Account;

/// <summary>
/// Persists Momi account sessions using Windows DPAPI under the current user's AppData.
/// This never stores Supabase service or anon keys.
/// </summary>
public sealed class DpapiSessionStore : ISecureSessionStore
{
    /// <summary>
    /// Unprotect needs the same entropy bytes that Protect used; changing this value makes every
    /// saved file unreadable, and LoadSessionAsync would then delete it.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MomiDesk.DPAPI.Entropy.v2.3");
    /// <summary>
    /// Tried only after decryption with Entropy throws, so files protected with this value still
    /// load.
    /// </summary>
    private static readonly byte[] LegacyEntropy = Encoding.UTF8.GetBytes("SydaFen.DPAPI.Entropy.v2.3");

    private readonly string _filePath;

    /// <summary>
    /// Initializes a store rooted at the current user's AppData.
    /// </summary>
    public DpapiSessionStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MomiDesk", "auth_session.bin");
    }

    public async Task SaveSessionAsync(SupabaseSession session, CancellationToken ct = default)
    {
        if (session == null) throw new ArgumentNullException(nameof(session));

        try
        {
            var json = JsonSerializer.Serialize(session);
            var plainBytes = Encoding.UTF8.GetBytes(json);
            var protectedBytes = ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.CurrentUser);

            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Writing a sibling .tmp file and then moving it over the target means a failed write
            // leaves the previous session file whole.
            var tempPath = _filePath + ".tmp";
            await File.WriteAllBytesAsync(tempPath, protectedBytes, ct).ConfigureAwait(false);
            File.Move(tempPath, _filePath, overwrite: true);
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, keeping token contents out of the log; the
            // rethrow still lets the caller see the failure.
            App.Log($"(auth) Failed to save DPAPI session: {ex.GetType().Name}");
            throw;
        }
    }

    public async Task<SupabaseSession?> LoadSessionAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_filePath)) return null;

        try
        {
            var protectedBytes = await File.ReadAllBytesAsync(_filePath, ct).ConfigureAwait(false);
            if (protectedBytes.Length == 0) return null;

            byte[] plainBytes;
            try
            {
                plainBytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                // Migration: try legacy entropy from the 'SydaFen' era
                plainBytes = ProtectedData.Unprotect(protectedBytes, LegacyEntropy, DataProtectionScope.CurrentUser);
            }

            var json = Encoding.UTF8.GetString(plainBytes);
            return JsonSerializer.Deserialize<SupabaseSession>(json);
        }
        catch (CryptographicException)
        {
            // Reached when both entropies fail to decrypt the file; the unusable file is deleted
            // so later loads return null at once.
            App.Log("(auth) DPAPI unprotect failed (session invalidated or different user). Clearing session.");
            await ClearSessionAsync(ct).ConfigureAwait(false);
            return null;
        }
        catch (Exception ex)
        {
            // Any other failure, such as malformed JSON or a cancelled read, also deletes the file
            // and returns null instead of throwing.
            App.Log($"(auth) Failed to load DPAPI session: {ex.GetType().Name}");
            await ClearSessionAsync(ct).ConfigureAwait(false);
            return null;
        }
    }

    /// <summary>
    /// Ignores ct, and logs and swallows delete errors, so callers cannot tell whether the files
    /// are gone.
    /// </summary>
    public Task ClearSessionAsync(CancellationToken ct = default)
    {
        try
        {
            if (File.Exists(_filePath))
                File.Delete(_filePath);

            var tempPath = _filePath + ".tmp";
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
        catch (Exception ex)
        {
            App.Log($"(auth) Failed to delete session file: {ex.GetType().Name}");
        }
        return Task.CompletedTask;
    }
}
