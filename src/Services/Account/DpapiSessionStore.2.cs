/*
 * Persists the signed-in session to a per-user file, encrypting its JSON with Windows DPAPI bound
 * to the current user and a fixed entropy. Saving writes a temporary file and then swaps it in.
 * Loading decrypts and deserializes the file, and deletes any file it cannot read, so the caller
 * treats that case as signed out. ClearSessionAsync removes both the main and temporary files and
 * never throws, which the load path relies on inside its catch blocks.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace SydaFen.Services.Account;

/// <summary>
/// 使用 DPAPI 机制加密保护账户会话信息的持久化存储器。
/// </summary>
public sealed class DpapiSessionStore : ISecureSessionStore
{
    /// <summary>
    /// Each entropy value must match the one used at encryption; altering either makes existing
    /// files undecryptable, and they are then cleared on load.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MomiDesk.DPAPI.Entropy.v2.3");
    private static readonly byte[] LegacyEntropy = Encoding.UTF8.GetBytes("SydaFen.DPAPI.Entropy.v2.3");
    private readonly string _filePath;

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
            var rawBytes = Encoding.UTF8.GetBytes(json);
            var encrypted = ProtectedData.Protect(rawBytes, Entropy, DataProtectionScope.CurrentUser);

            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Writing to a side file and moving it over the target means an interrupted write
            // leaves the previous session file intact.
            var tempPath = _filePath + ".tmp";
            await File.WriteAllBytesAsync(tempPath, encrypted, ct).ConfigureAwait(false);
            File.Move(tempPath, _filePath, overwrite: true);
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not its message, and the exception is still
            // rethrown.
            App.Log("(auth) Failed to save DPAPI session: " + ex.GetType().Name);
            throw;
        }
    }

    public async Task<SupabaseSession?> LoadSessionAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_filePath)) return null;
        try
        {
            var encrypted = await File.ReadAllBytesAsync(_filePath, ct).ConfigureAwait(false);
            if (encrypted.Length == 0) return null;

            byte[] rawBytes;
            try
            {
                // Tries the primary entropy first and the second one only on failure; if both
                // fail, the outer catch clears the file.
                rawBytes = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                rawBytes = ProtectedData.Unprotect(encrypted, LegacyEntropy, DataProtectionScope.CurrentUser);
            }

            var json = Encoding.UTF8.GetString(rawBytes);
            return JsonSerializer.Deserialize<SupabaseSession>(json);
        }
        catch (CryptographicException)
        {
            App.Log("(auth) DPAPI unprotect failed (session invalidated or different user). Clearing session.");
            await ClearSessionAsync(ct).ConfigureAwait(false);
            return null;
        }
        catch (Exception ex)
        {
            App.Log("(auth) Failed to load DPAPI session: " + ex.GetType().Name);
            // Deserialization and I/O errors also clear the file, so a corrupt session is not
            // retried on every start.
            await ClearSessionAsync(ct).ConfigureAwait(false);
            return null;
        }
    }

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
            App.Log("(auth) Failed to delete session file: " + ex.GetType().Name);
        }
        return Task.CompletedTask;
    }
}
