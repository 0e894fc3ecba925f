/*
 * Keeps disabled context-menu handlers disabled. Callers register a root path and the handler's
 * enabled key name. A timer then checks every 30 seconds (first after 5) whether a key with that
 * enabled name exists again. If it does, the timer renames it back to the disabled name through
 * the elevated dispatcher. The set of guarded keys is shared between callers and the timer
 * callback under one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SydaFen.Services.Elevated;

namespace SydaFen.Services.SystemTweak
{
    public sealed class ContextMenuGuard : IDisposable
    {
        /// <summary>
        /// Lazy creates one shared instance on first access; the private constructor stops any
        /// other instance being made.
        /// </summary>
        private static readonly Lazy<ContextMenuGuard> _instance = new Lazy<ContextMenuGuard>(() => new ContextMenuGuard());
        public static ContextMenuGuard Instance => _instance.Value;

        /// <summary>
        /// Each entry is the root path and key name joined by Path.Combine. Comparison is
        /// case-insensitive, so registering the same key in a different case adds nothing.
        /// </summary>
        private readonly HashSet<string> _guardedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new object();
        private Timer? _pollTimer;
        private bool _running;

        private ContextMenuGuard() { }

        public void StartGuard()
        {
            lock (_lock)
            {
                // A second start while running returns early, so only one timer exists.
                if (_running) return;
                _running = true;
                _pollTimer = new Timer(OnCheckGuard, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30));
                App.Log("右键管家: 防回写守护线程已就绪");
            }
        }

        public void StopGuard()
        {
            lock (_lock)
            {
                // Clearing the flag makes a callback that has not yet taken its snapshot return at
                // its check without doing any work.
                _running = false;
                _pollTimer?.Dispose();
                _pollTimer = null;
            }
        }

        public void RegisterGuardedItem(string rootKeyPath, string originalKeyName)
        {
            lock (_lock)
            {
                _guardedKeys.Add(Path.Combine(rootKeyPath, originalKeyName));
            }
        }

        public void UnregisterGuardedItem(string rootKeyPath, string originalKeyName)
        {
            lock (_lock)
            {
                _guardedKeys.Remove(Path.Combine(rootKeyPath, originalKeyName));
            }
        }

        /// <summary>
        /// Membership is checked in the same joined form used at registration, so the caller must
        /// pass the enabled (unprefixed) key name.
        /// </summary>
        public bool IsGuarded(string rootKeyPath, string enabledKeyName)
        {
            lock (_lock)
            {
                return _guardedKeys.Contains(Path.Combine(rootKeyPath, enabledKeyName));
            }
        }

        private async void OnCheckGuard(object? state)
        {
            List<string> keysToCheck;
            lock (_lock)
            {
                if (!_running || _guardedKeys.Count == 0) return;
                // A copy is taken so registry reads and elevated calls run outside the lock, and
                // registrations made during a pass do not disturb the loop.
                keysToCheck = _guardedKeys.ToList();
            }

            foreach (var fullKeyPath in keysToCheck)
            {
                try
                {
                    // Splits the joined entry back apart at its last backslash:
                    // "HKCR\*\shellex\ContextMenuHandlers\Foo" gives root
                    // "HKCR\*\shellex\ContextMenuHandlers" and key "Foo".
                    int lastSlash = fullKeyPath.LastIndexOf('\\');
                    if (lastSlash < 0) continue;

                    string rootPath = fullKeyPath.Substring(0, lastSlash);
                    string keyName = fullKeyPath.Substring(lastSlash + 1);

                    // The enabled name existing again means the handler was written back after
                    // being disabled.
                    if (KeyExists(rootPath, keyName))
                    {
                        string disabledKeyName = ContextMenuRules.ToDisabledKeyName(keyName);
                        App.Log($"右键防回写: 探测到被禁用项 [{keyName}] 被第三方写回，正在重新压制...");

                        var ticket = new ElevatedTaskTicket
                        {
                            ActionType = ElevatedActionType.RenameRegistryKey,
                            TargetKeyPath = rootPath,
                            OldKeyName = keyName,
                            NewKeyName = disabledKeyName
                        };
                        // Renames are awaited one at a time and their result is not inspected; the
                        // next timer tick checks the key again. An exception for one key is
                        // swallowed so the remaining keys are still checked.
                        await ElevatedActionDispatcher.ExecuteElevatedAsync(ticket).ConfigureAwait(false);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Any exception, such as access being denied, counts as the key not being present, so such
        /// a key is left alone.
        /// </summary>
        private static bool KeyExists(string rootPath, string keyName)
        {
            try
            {
                var parsed = ParseRegistryPath(rootPath);
                var hive = parsed.hive;
                var path = parsed.path;

                using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, Microsoft.Win32.RegistryView.Registry64);
                using var targetKey = baseKey.OpenSubKey(Path.Combine(path, keyName));
                return targetKey != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps a short or long hive prefix to a hive and strips it: "HKLM\Software\X" gives
        /// LocalMachine and "Software\X". Any other string defaults to ClassesRoot with the whole
        /// path.
        /// </summary>
        private static (Microsoft.Win32.RegistryHive hive, string path) ParseRegistryPath(string path)
        {
            if (path.StartsWith(@"HKCR\", StringComparison.OrdinalIgnoreCase) || path.StartsWith(@"HKEY_CLASSES_ROOT\", StringComparison.OrdinalIgnoreCase))
                return (Microsoft.Win32.RegistryHive.ClassesRoot, path.Substring(path.IndexOf('\\') + 1));
            if (path.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase) || path.StartsWith(@"HKEY_LOCAL_MACHINE\", StringComparison.OrdinalIgnoreCase))
                return (Microsoft.Win32.RegistryHive.LocalMachine, path.Substring(path.IndexOf('\\') + 1));
            return (Microsoft.Win32.RegistryHive.ClassesRoot, path);
        }

        /// <summary>
        /// Disposing only stops the timer; registered keys stay in the set.
        /// </summary>
        public void Dispose()
        {
            StopGuard();
        }
    }
}
