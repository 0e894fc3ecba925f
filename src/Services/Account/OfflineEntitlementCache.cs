/*
 * Keeps one DPAPI-protected snapshot of the last server-confirmed active membership, so access can
 * continue briefly while the account service is unreachable. Save stamps the snapshot with an HMAC
 * bound to this device and user. The two read paths reject a snapshot whose tag or device differs,
 * or whose stored times suggest the clock went back. The latest accepted time is kept in
 * LastSeenUtc and, for the default file path, in a per-user registry value, and every passing
 * check moves both forward.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace SydaFen.Services.Account;

/// <summary>
/// Last successful server-validated snapshot used only when the account service is temporarily unavailable.
/// </summary>
public sealed class OfflineEntitlementSnapshot
{
    public string UserId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string Tier { get; set; } = "beta";
    public string Status { get; set; } = "active";
    /// <summary>
    /// Save stores this already shifted onto the local clock, so it compares directly with local
    /// UtcNow.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset VerifiedAtUtc { get; set; }
    /// <summary>
    /// Latest accepted time, used as a floor when checking whether the clock was set back.
    /// </summary>
    public DateTimeOffset LastSeenUtc { get; set; }
    /// <summary>
    /// Lowercase hex HMAC covering every other field; changing any field without recomputing it
    /// gets the snapshot rejected and deleted.
    /// </summary>
    public string? IntegrityTag { get; set; }
}

/// <summary>
/// Last successful entitlement snapshot used only when the account service is temporarily unavailable.
/// Grace window depends on the covered product tier.
/// </summary>
public sealed class OfflineEntitlementCache
{
    public const int MaxOfflineGraceDays = 7;
    public const int BetaOfflineGraceDays = 2;
    /// <summary>
    /// The clock may read up to 15 minutes earlier than the latest recorded time before a check
    /// fails.
    /// </summary>
    private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(15);
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MomiDesk.OfflineEntitlement.v1");
    /// <summary>
    /// Goes into the HMAC key with DeviceId and UserId; changing it invalidates every stored
    /// snapshot.
    /// </summary>
    private static readonly byte[] HmacAppSecret = Encoding.UTF8.GetBytes("MomiDesk.Entitlement.Hmac.v2.2026");

    public static int GetGraceDaysForTier(string? tier)
    {
        // Only tier "beta" (any case) gets two days; null or any other tier gets seven.
        return string.Equals(tier, "beta", StringComparison.OrdinalIgnoreCase) ? BetaOfflineGraceDays : MaxOfflineGraceDays;
    }

    private readonly string _filePath;
    private readonly bool _useRegistryWatermark;

    public OfflineEntitlementCache(string? filePath = null)
    {
        // The registry watermark is used only when no path is given; instances with a custom path
        // neither read nor write the registry.
        _useRegistryWatermark = string.IsNullOrEmpty(filePath);
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MomiDesk", "entitlement_cache.bin");
    }

    /// <summary>
    /// Saves the latest server-validated active membership.
    /// </summary>
    public void Save(string userId, MembershipStatus membership, DateTimeOffset? utcNow = null)
    {
        // Inactive memberships, or ones without an expiry, are not cached, and the existing
        // snapshot stays untouched.
        if (string.IsNullOrWhiteSpace(userId) || membership == null || !membership.IsActive || membership.ExpiresAt == null)
            return;

        var now = utcNow ?? DateTimeOffset.UtcNow;
        // Example: server time 10:05 and local time 10:00 give an offset of +5 minutes, so a
        // server expiry of 20:00 is stored as 19:55 local. Without ServerNow the offset is zero.
        var serverOffset = (membership.ServerNow ?? now) - now;
        var normalizedExpiresAt = membership.ExpiresAt.Value - serverOffset;
        var deviceId = DeviceIdentityService.Current.DeviceId;

        var snapshot = new OfflineEntitlementSnapshot
        {
            UserId = userId,
            DeviceId = deviceId,
            Tier = membership.Tier ?? "beta",
            Status = membership.State,
            ExpiresAt = normalizedExpiresAt,
            VerifiedAtUtc = now,
            LastSeenUtc = now
        };
        // DeviceId comes from the current machine, so a snapshot copied to another machine fails
        // verification there.
        snapshot.IntegrityTag = ComputeIntegrityTag(snapshot);

        WriteSnapshot(snapshot);
        WriteRegistryHighWaterMark(userId, now);
    }

    /// <summary>
    /// Tries to reuse a recently validated membership snapshot.
    /// Grace window ends strictly at ExpiresAt; no extra grace extension is granted.
    /// </summary>
    public MembershipStatus? TryGetValidOfflineMembership(string userId, DateTimeOffset? utcNow = null)
    {
        if (string.IsNullOrWhiteSpace(userId))
            return null;

        var snapshot = ReadSnapshot();
        if (snapshot == null || !string.Equals(snapshot.UserId, userId, StringComparison.Ordinal))
            return null;

        if (!VerifySnapshotIntegrity(snapshot))
        {
            Clear();
            return null;
        }

        if (!string.Equals(snapshot.Status, "active", StringComparison.OrdinalIgnoreCase) || snapshot.ExpiresAt == null)
            return null;

        var now = utcNow ?? DateTimeOffset.UtcNow;
        var registryWatermark = ReadRegistryHighWaterMark(userId);
        // The later of the registry value and LastSeenUtc is used, so the rollback check still
        // holds when either store is older or absent.
        var maxKnownTime = (registryWatermark.HasValue && registryWatermark.Value > snapshot.LastSeenUtc)
            ? registryWatermark.Value
            : snapshot.LastSeenUtc;

        // Detect system clock rollback exceeding tolerance window
        if (now + ClockRollbackTolerance < maxKnownTime)
            return null;

        var graceDays = GetGraceDaysForTier(snapshot.Tier);
        // Example: a beta snapshot verified Monday 09:00 is refused after Wednesday 09:00 even if
        // ExpiresAt is later.
        if (now - snapshot.VerifiedAtUtc > TimeSpan.FromDays(graceDays))
            return null;

        if (snapshot.ExpiresAt.Value <= now)
            return null;

        // Advance watermarks
        if (now > snapshot.LastSeenUtc)
        {
            // LastSeenUtc only moves forward, and the tag must be recomputed before writing
            // because it covers this field.
            snapshot.LastSeenUtc = now;
            snapshot.IntegrityTag = ComputeIntegrityTag(snapshot);
            WriteSnapshot(snapshot);
            WriteRegistryHighWaterMark(userId, now);
        }

        return new MembershipStatus
        {
            Tier = snapshot.Tier,
            State = snapshot.Status,
            ExpiresAt = snapshot.ExpiresAt.Value,
            ServerNow = now,
            CheckedAtLocal = now.ToLocalTime(),
            IsOfflineGrace = true
        };
    }

    /// <summary>
    /// Monotonic check and update of clock skew for online sessions.
    /// </summary>
    public bool TouchAndValidateMonotonicClock(string userId, DateTimeOffset? utcNow = null)
    {
        // With no user, or no snapshot for this user, there is nothing to compare, so the check
        // passes.
        if (string.IsNullOrWhiteSpace(userId))
            return true;

        var snapshot = ReadSnapshot();
        if (snapshot == null || !string.Equals(snapshot.UserId, userId, StringComparison.Ordinal))
            return true;

        if (!VerifySnapshotIntegrity(snapshot))
        {
            // Unlike TryGetValidOfflineMembership, this path checks only the tag, rollback and
            // expiry, not Status or the grace window.
            Clear();
            return false;
        }

        var now = utcNow ?? DateTimeOffset.UtcNow;
        var registryWatermark = ReadRegistryHighWaterMark(userId);
        var maxKnownTime = (registryWatermark.HasValue && registryWatermark.Value > snapshot.LastSeenUtc)
            ? registryWatermark.Value
            : snapshot.LastSeenUtc;

        // Example: with a last known time of 12:00, a clock reading 11:50 passes (11:50 + 15 min =
        // 12:05) but 11:40 fails (11:55 < 12:00).
        if (now + ClockRollbackTolerance < maxKnownTime)
            return false;

        if (snapshot.ExpiresAt == null || snapshot.ExpiresAt.Value <= now)
            return false;

        if (now > snapshot.LastSeenUtc)
        {
            snapshot.LastSeenUtc = now;
            snapshot.IntegrityTag = ComputeIntegrityTag(snapshot);
            WriteSnapshot(snapshot);
            WriteRegistryHighWaterMark(userId, now);
        }

        return true;
    }

    public DateTimeOffset? GetOfflineGraceDeadlineUtc(string userId)
    {
        if (string.IsNullOrWhiteSpace(userId))
            return null;

        var snapshot = ReadSnapshot();
        if (snapshot == null || !string.Equals(snapshot.UserId, userId, StringComparison.Ordinal))
            return null;

        if (!string.Equals(snapshot.Status, "active", StringComparison.OrdinalIgnoreCase) || snapshot.ExpiresAt == null)
            return null;

        // Grace deadline is the earlier of ExpiresAt and the tier's grace window after verification
        var graceDeadline = snapshot.VerifiedAtUtc.AddDays(GetGraceDaysForTier(snapshot.Tier));
        // Example: a beta snapshot verified Monday gives Wednesday; with ExpiresAt on Friday the
        // deadline is Wednesday, and with ExpiresAt on Tuesday it is Tuesday.
        return snapshot.ExpiresAt.Value < graceDeadline ? snapshot.ExpiresAt.Value : graceDeadline;
    }

    /// <summary>
    /// Only the snapshot file is deleted; the registry watermark for the user stays, so a later
    /// snapshot is still held to it.
    /// </summary>
    public void Clear()
    {
        try
        {
            if (File.Exists(_filePath))
                File.Delete(_filePath);
        }
        catch { }
    }

    private static string ComputeIntegrityTag(OfflineEntitlementSnapshot s)
    {
        // Times enter as UtcTicks, so equal instants with different offsets give the same tag; a
        // missing ExpiresAt becomes 0.
        var canonicalPayload = $"{s.UserId}|{s.DeviceId}|{s.Tier}|{s.Status}|{(s.ExpiresAt.HasValue ? s.ExpiresAt.Value.UtcTicks : 0L)}|{s.VerifiedAtUtc.UtcTicks}|{s.LastSeenUtc.UtcTicks}";

        // The HMAC key is the SHA-256 of DeviceId, UserId and HmacAppSecret, which ties each tag
        // to one device and one user.
        var keyHash = SHA256.HashData(Encoding.UTF8.GetBytes($"{s.DeviceId}|{s.UserId}|{Encoding.UTF8.GetString(HmacAppSecret)}"));
        return Convert.ToHexString(HMACSHA256.HashData(keyHash, Encoding.UTF8.GetBytes(canonicalPayload))).ToLowerInvariant();
    }

    private static bool VerifySnapshotIntegrity(OfflineEntitlementSnapshot s)
    {
        if (string.IsNullOrEmpty(s.IntegrityTag))
            return false;

        if (!string.Equals(s.DeviceId, DeviceIdentityService.Current.DeviceId, StringComparison.Ordinal))
            return false;

        var expected = ComputeIntegrityTag(s);
        // The stored tag is lowercased first, so uppercase hex also matches; FixedTimeEquals
        // returns false when the lengths differ.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(s.IntegrityTag!.ToLowerInvariant()));
    }

    private void WriteRegistryHighWaterMark(string userId, DateTimeOffset utcNow)
    {
        if (!_useRegistryWatermark)
            return;

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\MomiDesk\EntitlementState");
            if (key == null) return;

            // Ticks are stored as 8 raw bytes in machine byte order, protected with DPAPI, one
            // binary value per userId.
            var bytes = BitConverter.GetBytes(utcNow.UtcTicks);
            var protectedData = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
            key.SetValue(userId, protectedData, RegistryValueKind.Binary);
        }
        catch { }
    }
    private DateTimeOffset? ReadRegistryHighWaterMark(string userId)
    {
        if (!_useRegistryWatermark)
            return null;

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\MomiDesk\EntitlementState", false);
            if (key?.GetValue(userId) is not byte[] data || data.Length == 0)
                return null;

            var unprotected = ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
            // Any decrypted length other than 8 bytes is ignored rather than read as a time.
            if (unprotected.Length != 8) return null;

            var ticks = BitConverter.ToInt64(unprotected, 0);
            return new DateTimeOffset(ticks, TimeSpan.Zero);
        }
        catch { return null; }
    }

    private void WriteSnapshot(OfflineEntitlementSnapshot snapshot)
    {
        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            var json = JsonSerializer.Serialize(snapshot);
            var plainBytes = Encoding.UTF8.GetBytes(json);
            var protectedBytes = ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.CurrentUser);
            var tempPath = _filePath + ".tmp";
            // The temp-then-move step keeps the old snapshot whole if the write fails; all errors
            // are swallowed, so a failed save is silent.
            File.WriteAllBytes(tempPath, protectedBytes);
            File.Move(tempPath, _filePath, overwrite: true);
        }
        catch { }
    }

    private OfflineEntitlementSnapshot? ReadSnapshot()
    {
        if (!File.Exists(_filePath))
            return null;

        try
        {
            var protectedBytes = File.ReadAllBytes(_filePath);
            if (protectedBytes.Length == 0) return null;
            var plainBytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(plainBytes);
            return JsonSerializer.Deserialize<OfflineEntitlementSnapshot>(json);
        }
        catch
        {
            // A file that cannot be decrypted for this user or parsed is deleted, so later calls
            // find no snapshot.
            Clear();
            return null;
        }
    }
}
