/*
 * Keeps the launchpad's app list as a versioned JSON snapshot under the roaming application-data
 * folder. Load reads and checks the file, and returns an empty Snapshot when the file is missing,
 * has another version, holds no apps or fails to parse. SaveAsync drops calls that come within a
 * second of the last accepted one and builds the payload on the caller's thread. It then writes on
 * a background task through a temporary file that replaces the real one. SameApps compares two
 * ordered lists by target, arguments and name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SydaFen.Models;

namespace SydaFen.Services
{
    internal static class LaunchpadAppCache
    {
        /// <summary>
        /// Files written with any other version load as empty, so changing this number discards
        /// existing snapshots.
        /// </summary>
        private const int FormatVersion = 1;
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = false
        };
        /// <summary>
        /// Guards only the throttle timestamp; the file write itself runs outside the lock.
        /// </summary>
        private static readonly object SaveGate = new();
        /// <summary>
        /// MinValue lets the first save in a process pass the one-second throttle.
        /// </summary>
        private static DateTime _lastSavedUtc = DateTime.MinValue;

        private static string DirectoryPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MomiDesk");

        internal static string CachePath => Path.Combine(DirectoryPath, "launchpad-apps.json");

        public static Snapshot Load()
        {
            try
            {
                var path = CachePath;
                if (!File.Exists(path)) return new Snapshot();

                var data = JsonSerializer.Deserialize<PersistedSnapshot>(File.ReadAllText(path), JsonOptions);
                // An empty stored list is treated like a missing file, so its options and save
                // time are never returned.
                if (data == null || data.Version != FormatVersion || data.Apps.Count == 0)
                    return new Snapshot();

                var apps = new List<AppItem>(data.Apps.Count);
                foreach (var item in data.Apps)
                {
                    // Entries without a target are dropped, so Apps can be shorter than the stored
                    // list.
                    if (string.IsNullOrWhiteSpace(item.TargetPath)) continue;
                    // A blank icon fallback becomes the target path, so IconFallbackPath is never
                    // empty on loaded items.
                    apps.Add(new AppItem
                    {
                        Name = item.Name,
                        TargetPath = item.TargetPath,
                        Arguments = item.Arguments,
                        IconFallbackPath = string.IsNullOrEmpty(item.IconFallbackPath) ? item.TargetPath : item.IconFallbackPath,
                        Keywords = item.Keywords,
                        Source = item.Source
                    });
                }

                return new Snapshot
                {
                    Apps = apps,
                    Options = data.Options,
                    SavedAt = data.SavedAt
                };
            }
            catch (Exception ex)
            {
                // A read or parse error is logged and turns into an empty snapshot; it does not
                // propagate.
                App.Log("启动台清单快照读取失败: " + ex.Message);
                return new Snapshot();
            }
        }

        /// <summary>
        /// Returns at once; the disk write runs on a pool thread, and the caller has no task to
        /// await or observe.
        /// </summary>
        public static void SaveAsync(IReadOnlyList<AppItem> apps, string options)
        {
            // An empty list is never saved, so the previous snapshot stays on disk.
            if (apps.Count == 0) return;

            var now = DateTime.UtcNow;
            lock (SaveGate)
            {
                // A save within one second of the last accepted one is dropped, not deferred.
                // Example: with saves at 0.0 s and 0.6 s, only the first is written, and the 0.6 s
                // list is lost unless a later save comes.
                if ((now - _lastSavedUtc).TotalSeconds < 1)
                    return;
                _lastSavedUtc = now;
            }

            // The items are mapped into new persisted records before the task starts, so the
            // background write does not read the caller's AppItem objects. SavedAt is local time.
            var payload = new PersistedSnapshot
            {
                Version = FormatVersion,
                Options = options,
                SavedAt = DateTime.Now,
                Apps = apps.Select(ToPersisted).ToList()
            };

            // Writing a .tmp file and then moving it over the target means a failure mid-write
            // leaves the old snapshot whole.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    Directory.CreateDirectory(DirectoryPath);
                    var path = CachePath;
                    var tempPath = path + ".tmp";
                    File.WriteAllText(tempPath, JsonSerializer.Serialize(payload, JsonOptions));
                    File.Move(tempPath, path, overwrite: true);
                }
                catch (Exception ex)
                {
                    App.Log("启动台清单快照写入失败: " + ex.Message);
                }
            });
        }

        private static PersistedApp ToPersisted(AppItem app)
        {
            return new PersistedApp
            {
                Name = app.Name,
                TargetPath = app.TargetPath,
                Arguments = app.Arguments,
                IconFallbackPath = app.IconFallbackPath,
                Keywords = app.Keywords,
                Source = app.Source
            };
        }

        /// <summary>
        /// The comparison depends on order, so the same apps in another order count as different.
        /// Target and arguments ignore case, while names compare exactly.
        /// </summary>
        public static bool SameApps(IReadOnlyList<AppItem> left, IReadOnlyList<AppItem> right)
        {
            if (left.Count != right.Count) return false;
            for (var i = 0; i < left.Count; i++)
            {
                if (!string.Equals(left[i].TargetPath, right[i].TargetPath, StringComparison.OrdinalIgnoreCase)) return false;
                if (!string.Equals(left[i].Arguments, right[i].Arguments, StringComparison.OrdinalIgnoreCase)) return false;
                if (!string.Equals(left[i].Name, right[i].Name, StringComparison.Ordinal)) return false;
            }
            return true;
        }

        internal sealed class Snapshot
        {
            public List<AppItem> Apps { get; init; } = new();
            public string Options { get; init; } = string.Empty;
            public DateTime SavedAt { get; init; }
            /// <summary>
            /// False for the empty snapshot that each failing path in Load returns.
            /// </summary>
            public bool HasContent => Apps.Count > 0;
        }

        /// <summary>
        /// Shape of the JSON file; with default serializer options the property names are written
        /// as they stand.
        /// </summary>
        private sealed class PersistedSnapshot
        {
            public int Version { get; set; }
            public DateTime SavedAt { get; set; }
            public string Options { get; set; } = string.Empty;
            public List<PersistedApp> Apps { get; set; } = new();
        }

        private sealed class PersistedApp
        {
            public string Name { get; set; } = string.Empty;
            public string TargetPath { get; set; } = string.Empty;
            public string Arguments { get; set; } = string.Empty;
            public string IconFallbackPath { get; set; } = string.Empty;
            public string Keywords { get; set; } = string.Empty;
            public string Source { get; set; } = string.Empty;
        }
    }
}
