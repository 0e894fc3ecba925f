/*
 * Saves a registry key to a timestamped .reg file before a change and reports the outcome as a
 * RegistrySnapshotResult. CreateSnapshotAsync checks in the 64-bit view that the key exists, runs
 * reg.exe export with a 15-second limit, and then appends a tab-separated line to index.log in the
 * category folder. A missing key gives NothingToCapture, which still lets the change go ahead. Any
 * exception, the timeout included, becomes a Failed result.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace SydaFen.Services.SystemTweak
{
    /// <summary>Result of a snapshot: a change may go ahead unless the snapshot failed.</summary>
    public sealed record RegistrySnapshotResult(SnapshotOutcome Outcome, string Message, string? FilePath = null)
    {
        /// <summary>
        /// Captured and NothingToCapture both allow the change; only Failed blocks it.
        /// </summary>
        public bool CanProceed => Outcome != SnapshotOutcome.Failed;
    }

    /// <summary>
    /// Exports a registry key with reg.exe to %AppData%\FenriNor\RegistrySnapshots\&lt;category&gt;
    /// before a tweak changes it, so the change can be undone by importing the .reg file.
    /// </summary>
    public static class RegistrySnapshotService
    {
        public static string Folder => Path.Combine(App.DataFolder, "RegistrySnapshots");

        public static async Task<RegistrySnapshotResult> CreateSnapshotAsync(string category, string keyPath, string description)
        {
            try
            {
                // KeyExists is also false for an unrecognised hive, so such a path reports
                // NothingToCapture rather than Failed.
                if (!KeyExists(keyPath))
                    return new RegistrySnapshotResult(SnapshotOutcome.NothingToCapture, "注册表项不存在，无需快照");

                var dir = Path.Combine(Folder, category);
                Directory.CreateDirectory(dir);
                // Names in the same category collide only within one millisecond, and then /y
                // overwrites the earlier file.
                var file = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".reg");
                var psi = new ProcessStartInfo("reg.exe") { CreateNoWindow = true, UseShellExecute = false };
                // ArgumentList quotes each argument separately, so key paths and file paths with
                // spaces reach reg.exe intact.
                foreach (var a in new[] { "export", keyPath, file, "/y" }) psi.ArgumentList.Add(a);
                using var p = Process.Start(psi);
                if (p == null) return new RegistrySnapshotResult(SnapshotOutcome.Failed, "无法启动 reg.exe");
                // When the limit passes, WaitForExitAsync throws; the catch below turns that into
                // a Failed result.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                await p.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
                // Both a zero exit code and an existing file are required before the export counts
                // as captured.
                if (p.ExitCode != 0 || !File.Exists(file))
                    return new RegistrySnapshotResult(SnapshotOutcome.Failed, $"reg export 返回 {p.ExitCode}");
                // Each index line holds the time, the key path, the description and the file name,
                // separated by tabs.
                await File.AppendAllTextAsync(Path.Combine(dir, "index.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{keyPath}\t{description}\t{Path.GetFileName(file)}{Environment.NewLine}").ConfigureAwait(false);
                return new RegistrySnapshotResult(SnapshotOutcome.Captured, "已保存快照 " + file, file);
            }
            catch (Exception ex)
            {
                return new RegistrySnapshotResult(SnapshotOutcome.Failed, ex.Message);
            }
        }

        private static bool KeyExists(string keyPath)
        {
            int slash = keyPath.IndexOf('\\');
            // Splits at the first backslash: "HKCU\Software\X" gives hive "HKCU" and sub
            // "Software\X"; a bare "HKLM" gives an empty sub.
            string hive = slash < 0 ? keyPath : keyPath[..slash], sub = slash < 0 ? "" : keyPath[(slash + 1)..];
            RegistryHive? h = hive.ToUpperInvariant() switch
            {
                "HKCR" or "HKEY_CLASSES_ROOT" => RegistryHive.ClassesRoot,
                "HKCU" or "HKEY_CURRENT_USER" => RegistryHive.CurrentUser,
                "HKLM" or "HKEY_LOCAL_MACHINE" => RegistryHive.LocalMachine,
                _ => null
            };
            if (h == null) return false;
            // The 64-bit view is read so the check looks at the same keys as a native reg.exe, not
            // the redirected 32-bit ones.
            using var baseKey = RegistryKey.OpenBaseKey(h.Value, RegistryView.Registry64);
            // An empty sub-path means the hive root itself, which always exists.
            using var key = sub.Length == 0 ? baseKey : baseKey.OpenSubKey(sub);
            return key != null;
        }
    }
}
