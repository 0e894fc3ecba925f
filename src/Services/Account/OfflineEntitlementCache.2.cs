/*
 * Keeps an encrypted, per-user snapshot of the last confirmed active membership so that it can be
 * honored while the server is unreachable. Save records a server-checked membership and converts
 * its expiry to the local clock. TryGetValidOfflineMembership returns the snapshot only for the
 * same user, within seven days of that check, before expiry, and when the clock has not moved back
 * past the last-seen time. Each successful read pushes last-seen forward, and unreadable files are
 * deleted.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SydaFen.Services.Account
{
    public sealed class OfflineEntitlementSnapshot
    {
        public string UserId { get; set; } = string.Empty;
        public string Tier { get; set; } = "beta";
        public string Status { get; set; } = "active";
        public DateTimeOffset? ExpiresAt { get; set; }
        public DateTimeOffset VerifiedAtUtc { get; set; }
        public DateTimeOffset LastSeenUtc { get; set; }
    }

    /// <summary>
    /// DPAPI-protected, user-bound entitlement cache.
    /// </summary>
    public sealed class OfflineEntitlementCache
    {
        public const int MaxOfflineGraceDays = 7;
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MomiDesk.OfflineEntitlement.v1");
        /// <summary>
        /// Allows the local clock to read up to 15 minutes earlier than the last recorded read
        /// before the snapshot is rejected.
        /// </summary>
        private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(15);
        private readonly string _filePath;

        public OfflineEntitlementCache(string? filePath = null)
        {
            _filePath = filePath ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MomiDesk", "entitlement_cache.bin");
        }

        public void Save(string userId, MembershipStatus membership, DateTimeOffset? utcNow = null)
        {
            // Only active memberships with a known expiry are cached; anything else leaves the
            // existing file untouched.
            if (string.IsNullOrWhiteSpace(userId) || membership == null || !membership.IsActive || membership.ExpiresAt == null)
                return;

            var localNow = utcNow ?? DateTimeOffset.UtcNow;
            // Shifts the server expiry onto the local clock: if the server is 10 minutes ahead and
            // reports expiry at 12:00, the stored expiry is 11:50 local. Without ServerNow the
            // offset is zero.
            var serverOffset = (membership.ServerNow ?? localNow) - localNow;
            var expiresAt = membership.ExpiresAt!.Value - serverOffset;
            var snapshot = new OfflineEntitlementSnapshot
            {
                UserId = userId,
                Tier = membership.Tier ?? "beta",
                Status = membership.State,
                ExpiresAt = expiresAt,
                VerifiedAtUtc = localNow,
                LastSeenUtc = localNow
            };
            WriteSnapshot(snapshot);
        }

        public MembershipStatus? TryGetValidOfflineMembership(string userId, DateTimeOffset? utcNow = null)
        {
            if (string.IsNullOrWhiteSpace(userId)) return null;
            var snapshot = ReadSnapshot();
            if (snapshot == null || !string.Equals(snapshot.UserId, userId, StringComparison.Ordinal))
                return null;
            if (!string.Equals(snapshot.Status, "active", StringComparison.OrdinalIgnoreCase) || snapshot.ExpiresAt == null)
                return null;

            var now = utcNow ?? DateTimeOffset.UtcNow;
            // Example: with last seen at 10:00, a clock reading of 9:40 fails (9:55 < 10:00),
            // while 9:50 passes (10:05).
            if (now + ClockRollbackTolerance < snapshot.LastSeenUtc) return null;
            // Verified on day 0, the snapshot is refused once more than seven days have passed,
            // even if the membership itself expires later.
            if (now - snapshot.VerifiedAtUtc > TimeSpan.FromDays(MaxOfflineGraceDays)) return null;
            if (snapshot.ExpiresAt.Value <= now) return null;

            // Last-seen only moves forward and is persisted, so a later clock rollback beyond the
            // tolerance is detected.
            if (now > snapshot.LastSeenUtc)
            {
                snapshot.LastSeenUtc = now;
                WriteSnapshot(snapshot);
            }

            // ServerNow is filled with the local time, since no server was contacted.
            return new MembershipStatus
            {
                Tier = snapshot.Tier,
                State = snapshot.Status,
                ExpiresAt = snapshot.ExpiresAt.Value,
                ServerNow = now,
                CheckedAtLocal = DateTimeOffset.Now
            };
        }

        public void Clear()
        {
            try { if (File.Exists(_filePath)) File.Delete(_filePath); } catch { /* ignore */ }
        }

        private void WriteSnapshot(OfflineEntitlementSnapshot snapshot)
        {
            try
            {
                var dir = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir!);
                var json = JsonSerializer.Serialize(snapshot);
                var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.CurrentUser);
                var temp = _filePath + ".tmp";
                File.WriteAllBytes(temp, protectedBytes);
                File.Move(temp, _filePath, true);
            }
            catch { /* cache is a convenience layer only */ }
        }

        private OfflineEntitlementSnapshot? ReadSnapshot()
        {
            if (!File.Exists(_filePath)) return null;
            try
            {
                var encrypted = File.ReadAllBytes(_filePath);
                if (encrypted.Length == 0) return null;
                var raw = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                return JsonSerializer.Deserialize<OfflineEntitlementSnapshot>(Encoding.UTF8.GetString(raw));
            }
            catch
            {
                // A file that fails to decrypt or parse is removed, so later reads start fresh.
                Clear();
                return null;
            }
        }
    }
}
