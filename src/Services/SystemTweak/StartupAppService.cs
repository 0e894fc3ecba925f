/*
 * Lists the programs that start at logon from the per-user and machine Run keys, the per-user
 * RunOnce key, the 32-bit Run key and both startup folders, and merges items that point at one
 * executable into a single entry. It then switches those entries on or off. Registry sources keep
 * their state as binary StartupApproved values. Startup-folder shortcuts are disabled by moving
 * them to another folder, and a JSON map records each move so it can be undone. EnumerateAll
 * builds entries and their Sources, which SetEnabledAsync later walks. Each registry write needs a
 * usable snapshot first, and machine-wide writes and failed file moves go through the elevated
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using SydaFen.Services;
using SydaFen.Services.Elevated;
using SydaFen.Services.Win32;

namespace SydaFen.Services.SystemTweak
{
    /// <summary>
    /// 自启应用管理服务：统一枚举 RunKey / RunOnceKey / 启动文件夹 中的所有自启项，
    /// 并提供启用/禁用功能。
    /// </summary>
    public static class StartupAppService
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
        /// <summary>
        /// The 32-bit registry view of the Run key, which is read from HKLM only.
        /// </summary>
        private const string RunKey32 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Under this root, the subkeys Run, RunOnce and Run32 hold one binary flag value per
        /// startup item, named like the item's Run value.
        /// </summary>
        private const string ApprovedRoot = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";

        // 移动回滚映射表：ApplicationData 下（可写）
        private static readonly string MapFilePath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MomiDesk", "startup-move-map.json");

        /// <summary>
        /// Matched as ordinal substrings against the lowercased name plus command, so only
        /// lowercase keywords can ever match, and short ones match anywhere in a path or name.
        /// </summary>
        internal static readonly string[] HighImpactKeywords = new[]
        {
            "360", "huorong", "火绒", "kaspersky", "avast", "norton", "mcafee", "bitdefender", "esets",
            "kingsoft", "金山", "瑞星", "rising", "qqpcmgr", "电脑管家", "hips", "antivirus",
            "驱动", "driverbooster", "driver genius", "driverpack", "drvgenius"
        };

        /// <summary>
        /// Checked only when no high-impact keyword matched.
        /// </summary>
        internal static readonly string[] MediumImpactKeywords = new[]
        {
            "update", "updater", "sync", "cloud", "backup", "upgrade"
        };

        // ---------- 枚举 ----------
        public static List<StartupAppEntry> EnumerateAll()
        {
            // Collection order decides which source supplies Name and Command when items merge:
            // HKCU Run, HKCU RunOnce, HKLM Run, HKLM 32-bit Run, user folder, then common folder.
            var raw = new List<(StartupSource Source, string Name, string Command)>();

            CollectRunValues(Registry.CurrentUser, RunKey, StartupSource.HKCU_Run, raw);
            CollectRunValues(Registry.CurrentUser, RunOnceKey, StartupSource.HKCU_RunOnce, raw);
            CollectRunValues(Registry.LocalMachine, RunKey, StartupSource.HKLM_Run, raw);
            CollectRunValues(Registry.LocalMachine, RunKey32, StartupSource.HKLM_Run32, raw);
            CollectStartupFolder(GetStartupFolder(user: true), StartupSource.UserStartupFolder, raw);
            CollectStartupFolder(GetStartupFolder(user: false), StartupSource.CommonStartupFolder, raw);

            var entries = new List<StartupAppEntry>();
            // Keys compare case-insensitively, so "C:\App\a.exe" -min in HKCU Run and a shortcut
            // to c:\app\a.exe in the startup folder both reduce to c:\app\a.exe and become one
            // entry with two sources.
            var index = new Dictionary<string, StartupAppEntry>(StringComparer.OrdinalIgnoreCase);

            foreach (var (source, name, command) in raw)
            {
                var parsed = ParseCommand(command);
                var exePath = parsed.ExePath;
                var isSystemComponent = parsed.IsSystemComponent;

                // When no exe path was parsed, for example for rundll32 commands, the whole
                // command is the key, so different rundll32 lines stay separate entries. The value
                // name is used only if that text is empty.
                var key = (exePath ?? command).Trim().ToLowerInvariant();
                if (string.IsNullOrEmpty(key)) key = name;

                if (!index.TryGetValue(key, out var entry))
                {
                    entry = new StartupAppEntry
                    {
                        Name = name,
                        Command = command,
                        ExePath = exePath,
                        IsSystemComponent = isSystemComponent,
                        IsSydaFenSelf = IsSydaFenEntry(name, exePath)
                    };
                    index[key] = entry;
                    entries.Add(entry);
                }

                // Sources can hold one source more than once when two values in the same key share
                // an executable. Only the first value name is kept and used for StartupApproved
                // lookups.
                entry.Sources.Add(source);
            }

            foreach (var e in entries)
            {
                // This runs after the merge loop because ComputeEnabled needs every source the
                // entry was found in.
                e.Enabled = ComputeEnabled(e);
                e.Impact = ClassifyImpact(e.Name, e.ExePath ?? e.Command, e.IsSystemComponent);

                // Publisher and icon are looked up only for non-system entries that have a path.
                // Each lookup has its own catch, so a failure in one still leaves the other set.
                if (!e.IsSystemComponent && !string.IsNullOrEmpty(e.ExePath))
                {
                    try
                    {
                        e.Publisher = File.Exists(e.ExePath)
                            ? NullIfBlank(FileVersionInfo.GetVersionInfo(e.ExePath).CompanyName)
                            : null;
                    }
                    catch { }

                    try
                    {
                        e.Icon = IconService.GetIconSource(e.ExePath, null);
                    }
                    catch { }
                }
            }

            // Sorts by the underlying value of Impact, highest first, then by Name ordinally.
            return entries.OrderByDescending(e => e.Impact).ThenBy(e => e.Name, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// A missing key or a read error adds nothing. The unnamed default value and blank data are
        /// skipped.
        /// </summary>
        private static void CollectRunValues(
            RegistryKey hive,
            string subKey,
            StartupSource source,
            List<(StartupSource, string, string)> sink)
        {
            try
            {
                using var key = hive.OpenSubKey(subKey);
                if (key == null) return;

                foreach (var valueName in key.GetValueNames())
                {
                    if (string.IsNullOrEmpty(valueName)) continue;
                    var raw = key.GetValue(valueName)?.ToString();
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    sink.Add((source, valueName, raw));
                }
            }
            catch { }
        }

        private static void CollectStartupFolder(
            string? dir,
            StartupSource source,
            List<(StartupSource, string, string)> sink)
        {
            // An empty or missing folder path yields no items.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;

            try
            {
                // Only .lnk files count. If a shortcut cannot be resolved or has an empty target,
                // the .lnk path itself becomes the command.
                foreach (var lnk in Directory.EnumerateFiles(dir, "*.lnk"))
                {
                    var shortcutName = Path.GetFileNameWithoutExtension(lnk);
                    var target = ResolveShortcut(lnk);
                    var command = target is { Target.Length: > 0 } t
                        ? (t.Arguments.Length > 0 ? $"\"{t.Target}\" {t.Arguments}" : $"\"{t.Target}\"")
                        : lnk;
                    sink.Add((source, shortcutName, command));
                }
            }
            catch { }
        }

        /// <summary>
        /// Recognises this application's own entry by a fixed value name or by a path equal to the
        /// running process. SetEnabledAsync hands such entries to AutoStartService.
        /// </summary>
        private static bool IsSydaFenEntry(string name, string? exePath)
        {
            if (string.Equals(name, "MomiDesk", StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.IsNullOrEmpty(exePath)
                && string.Equals(exePath, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        /// <summary>
        /// The entry counts as enabled only if every one of its sources reports enabled, so one
        /// disabled source makes the whole entry disabled. An empty Sources list gives true.
        /// </summary>
        private static bool ComputeEnabled(StartupAppEntry entry)
        {
            foreach (var source in entry.Sources)
            {
                var enabled = source switch
                {
                    StartupSource.HKCU_Run => ReadApprovedState(Registry.CurrentUser, "Run", entry.Name),
                    StartupSource.HKCU_RunOnce => ReadApprovedState(Registry.CurrentUser, "RunOnce", entry.Name),
                    StartupSource.HKLM_Run => ReadApprovedState(Registry.LocalMachine, "Run", entry.Name),
                    StartupSource.HKLM_Run32 => ReadApprovedState(Registry.LocalMachine, "Run32", entry.Name),
                    StartupSource.UserStartupFolder => StartupFolderEntryExists(entry),
                    StartupSource.CommonStartupFolder => StartupFolderEntryExists(entry),
                    _ => true
                };
                if (!enabled) return false;
            }
            return true;
        }

        private static bool StartupFolderEntryExists(StartupAppEntry entry)
        {
            // The user folder is chosen whenever the entry has a user-folder source, so an entry
            // found in both folders is checked only against the user folder.
            var dir = GetStartupFolder(user: entry.Sources.Contains(StartupSource.UserStartupFolder));
            return dir is not null && Directory.Exists(dir)
                && File.Exists(Path.Combine(dir, FindShortcutFileName(dir, entry)));
        }

        /// <summary>
        /// Returns Name.lnk if that file exists or the entry has no exe path. Otherwise it scans
        /// the shortcuts for one whose target parses to the same exe. The Name.lnk fallback may not
        /// exist, so callers still check for the file.
        /// </summary>
        private static string FindShortcutFileName(string dir, StartupAppEntry entry)
        {
            var byName = $"{entry.Name}.lnk";
            if (string.IsNullOrEmpty(entry.ExePath) || !Directory.Exists(dir) || File.Exists(Path.Combine(dir, byName)))
                return byName;
            try
            {
                foreach (var lnk in Directory.EnumerateFiles(dir, "*.lnk"))
                {
                    if (ResolveShortcut(lnk) is { Target.Length: > 0 } t
                        && string.Equals(ParseCommand($"\"{t.Target}\"").ExePath, entry.ExePath, StringComparison.OrdinalIgnoreCase))
                        return Path.GetFileName(lnk);
                }
            }
            catch { }
            return byName;
        }

        /// <summary>
        /// A missing subkey, a missing value and a non-binary value (where the cast gives null) all
        /// count as enabled, and so does a read error.
        /// </summary>
        private static bool ReadApprovedState(RegistryKey hive, string subName, string valueName)
        {
            try
            {
                using var key = hive.OpenSubKey($@"{ApprovedRoot}\{subName}");
                if (key == null) return true;
                var data = key.GetValue(valueName) as byte[];
                return DecodeStartupApprovedEnabled(data);
            }
            catch
            {
                return true;
            }
        }

        // ---------- StartupApproved 二进制编解码（纯函数，可独立单测 Round-trip） ----------

        /// <summary>
        /// 构造 StartupApproved 二进制值。
        /// 标志位：启用 = 0x02，禁用 = 0x03。
        /// 禁用时 [4..11] 嵌入 FILETIME（UTC 文件时间），便于审计最近改动。
        /// </summary>
        internal static byte[] EncodeStartupApprovedValue(bool enabled, DateTime timestamp)
        {
            // Uses a 12-byte layout. An enabled value keeps bytes 1 to 11 at zero, and a disabled
            // value stores a 64-bit FILETIME at bytes 4 to 11 in BitConverter byte order.
            var data = new byte[12];
            data[0] = enabled ? (byte)0x02 : (byte)0x03;
            if (!enabled)
            {
                // All three branches give a UTC file time. Unspecified kinds are taken as local by
                // ToUniversalTime, the same way ToFileTime treats Local.
                var fileTime = timestamp.Kind switch
                {
                    DateTimeKind.Utc => timestamp.ToFileTimeUtc(),
                    DateTimeKind.Local => timestamp.ToFileTime(),
                    _ => timestamp.ToUniversalTime().ToFileTimeUtc()
                };
                BitConverter.GetBytes(fileTime).CopyTo(data, 4);
            }
            return data;
        }

        /// <summary>
        /// 解码 StartupApproved 首字节：返回 true 表示启用，false 表示禁用。
        /// 含义：0x03 / 0x06 / 0x07 = 禁用；其余值按启用处理。
        /// 空值或短值按默认启用处理。
        /// </summary>
        internal static bool DecodeStartupApprovedEnabled(byte[]? data)
        {
            // This is a round trip with the encoder: Encode(true) starts with 0x02 and decodes as
            // enabled, while Encode(false) starts with 0x03 and decodes as disabled.
            if (data == null || data.Length < 1) return true;
            var flag = data[0];
            return flag is not (0x03 or 0x06 or 0x07);
        }

        // ---------- Command 解析（纯函数，可独立单测） ----------

        /// <summary>
        /// 从原始 Command 字符串中解析可执行文件路径与系统组件标记。
        /// 独立纯函数，测试可调用。
        /// </summary>
        internal static (string? ExePath, bool IsSystemComponent) ParseCommand(string? rawCommand)
        {
            if (string.IsNullOrWhiteSpace(rawCommand)) return (null, false);

            var cmd = rawCommand.Trim();
            // Expanding environment variables turns %ProgramFiles%-style text into a real path
            // before File.Exists is checked. If expansion throws, the trimmed text is kept.
            try { cmd = Environment.ExpandEnvironmentVariables(cmd); } catch { }

            string exePart;
            // A quoted command takes the text between the first two quotes as the exe. For example
            // "C:\A B\x.exe" -a gives C:\A B\x.exe. An unquoted command is cut at the first space
            // that ends an existing file, or at its first space when none does.
            if (cmd.StartsWith('"'))
            {
                var secondQuote = cmd.IndexOf('"', 1);
                // If the closing quote is missing, the whole command with its quotes trimmed
                // becomes the exe part.
                exePart = secondQuote > 0 ? cmd.Substring(1, secondQuote - 1) : cmd.Trim('"');
            }
            else
            {
                // For C:\Program Files\App\app.exe -s, the first space ends "C:\Program", which is
                // not a file. The next space ends the full exe path, which exists, so that becomes
                // the exe part.
                var space = cmd.IndexOf(' ');
                var end = space;
                while (end > 0 && !File.Exists(cmd[..end])) end = cmd.IndexOf(' ', end + 1);
                // When no prefix is a file, end is -1. The first word is taken unless the whole
                // command is itself a file, and a command without spaces is kept whole.
                exePart = end > 0 ? cmd[..end] : space > 0 && !File.Exists(cmd) ? cmd[..space] : cmd;
            }

            var name = Path.GetFileNameWithoutExtension(exePart);
            // Anything run through rundll32 is marked as a system component with no path. It
            // therefore gets Low impact and no publisher or icon.
            if (name.Equals("rundll32", StringComparison.OrdinalIgnoreCase)) return (null, true);

            if (File.Exists(exePart))
                return (exePart, false);

            // A rooted path that does not exist on disk is still returned, so a startup item whose
            // program was deleted keeps its path. Bare or relative names give null.
            if (Path.IsPathRooted(exePart) && exePart.Contains('\\'))
                return (exePart, false);

            return (null, false);
        }

        // ---------- 影响等级评估 ----------

        /// <summary>
        /// 评估自启项的影响等级。
        /// 系统组件固定为 Low；名称+命令含高风险词为 High；含中风险词为 Medium；其余为 Low。
        /// 纯函数、可独立单测。
        /// </summary>
        internal static StartupImpact ClassifyImpact(string? name, string? command, bool isSystemComponent)
        {
            // For name "Updater" and command C:\Tools\sync.exe, no high keyword matches and
            // "update" does, so the result is Medium. Any high keyword wins over medium ones.
            if (isSystemComponent) return StartupImpact.Low;
            var blob = (name ?? "") + " " + (command ?? "");
            var lower = blob.ToLowerInvariant();
            foreach (var kw in HighImpactKeywords)
                if (lower.Contains(kw, StringComparison.Ordinal)) return StartupImpact.High;
            foreach (var kw in MediumImpactKeywords)
                if (lower.Contains(kw, StringComparison.Ordinal)) return StartupImpact.Medium;
            return StartupImpact.Low;
        }

        // ---------- 启用/禁用切换 ----------
        public static async Task<bool> SetEnabledAsync(StartupAppEntry entry, bool enable)
        {
            // The application's own entry skips the snapshots and per-source writes. It always
            // reports success and sets Enabled directly.
            if (entry.IsSydaFenSelf)
            {
                AutoStartService.SetEnabled(enable);
                entry.Enabled = enable;
                App.Log($"自启管理: SydaFen 自启条目已 {(enable ? "启用" : "禁用")}（委托 AutoStartService）");
                return true;
            }

            // Every source is tried even after one fails, so a partial change is possible. An
            // unknown source counts as a failure.
            var allOk = true;
            foreach (var source in entry.Sources)
            {
                bool ok = source switch
                {
                    StartupSource.HKCU_Run => await ToggleApprovedHkcu("Run", entry.Name, enable).ConfigureAwait(false),
                    StartupSource.HKCU_RunOnce => await ToggleApprovedHkcu("RunOnce", entry.Name, enable).ConfigureAwait(false),
                    StartupSource.HKLM_Run => await ToggleApprovedHklm(entry.Name, enable).ConfigureAwait(false),
                    StartupSource.HKLM_Run32 => await ToggleApprovedHklm("Run32", entry.Name, enable).ConfigureAwait(false),
                    StartupSource.UserStartupFolder => await ToggleStartupFolderAsync(entry, user: true, enable).ConfigureAwait(false),
                    StartupSource.CommonStartupFolder => await ToggleStartupFolderAsync(entry, user: false, enable).ConfigureAwait(false),
                    _ => false
                };
                if (!ok) allOk = false;
            }

            if (allOk)
            {
                entry.Enabled = enable;
                App.Log($"自启管理: [{entry.Name}] 已 {(enable ? "启用" : "禁用")}");
            }
            else
            {
                App.Log($"自启管理: [{entry.Name}] 部分/全部操作失败，已重扫状态");
                // After a failure, Enabled is read back from the registry and folders instead of
                // being assumed.
                entry.Enabled = ComputeEnabled(entry);
            }

            return allOk;
        }

        /// <summary>
        /// Takes a snapshot of the StartupApproved subkey first. If the snapshot cannot proceed,
        /// nothing is written and the method returns false.
        /// </summary>
        private static async Task<bool> ToggleApprovedHkcu(string subName, string valueName, bool enable)
        {
            var path = $@"HKCU\{ApprovedRoot}\{subName}";
            var snap = await RegistrySnapshotService.CreateSnapshotAsync(
                "Startup", path, $"自启管理 [{valueName}] -> {(enable ? "启用" : "禁用")}").ConfigureAwait(false);
            if (!snap.CanProceed)
            {
                App.Log($"自启管理: 已中止 [{valueName}]，快照不可用：{snap.Message}");
                return false;
            }

            try
            {
                // CreateSubKey creates the StartupApproved subkey if it is missing. The write uses
                // DateTime.Now, which has Local kind, so a disabled value stores the current UTC
                // file time.
                using var key = Registry.CurrentUser.CreateSubKey($@"{ApprovedRoot}\{subName}", true);
                if (key == null) return false;
                var data = EncodeStartupApprovedValue(enable, DateTime.Now);
                key.SetValue(valueName, data, RegistryValueKind.Binary);
                return true;
            }
            catch (Exception ex)
            {
                App.Log($"自启管理: 写入 {path} 失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Used for HKLM Run items and writes to the Run subkey.
        /// </summary>
        private static Task<bool> ToggleApprovedHklm(string valueName, bool enable)
            => ToggleApprovedHklm("Run", valueName, enable);

        /// <summary>
        /// The path is spelled out with SOFTWARE in capitals but matches ApprovedRoot, because
        /// registry paths ignore case. The write goes through the elevated dispatcher, and its
        /// Success is the result.
        /// </summary>
        private static async Task<bool> ToggleApprovedHklm(string subName, string valueName, bool enable)
        {
            var path = $@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\{subName}";
            var snap = await RegistrySnapshotService.CreateSnapshotAsync(
                "Startup", path, $"自启管理 [{valueName}] -> {(enable ? "启用" : "禁用")}").ConfigureAwait(false);
            if (!snap.CanProceed)
            {
                App.Log($"自启管理: 已中止 [{valueName}]，快照不可用：{snap.Message}");
                return false;
            }

            // Run32 entries write to the StartupApproved\Run32 key.
            var data = EncodeStartupApprovedValue(enable, DateTime.Now);
            // The value is passed as hex text. An enable request sends "020000000000000000000000",
            // which is 24 uppercase hex digits for the 12 bytes.
            var ticket = new ElevatedTaskTicket
            {
                ActionType = ElevatedActionType.SetRegistryValue,
                TargetKeyPath = path,
                ValueName = valueName,
                ValueKind = "binary",
                ValueData = Convert.ToHexString(data)
            };
            var result = await ElevatedActionDispatcher.ExecuteElevatedAsync(ticket).ConfigureAwait(false);
            if (!result.Success)
                App.Log($"自启管理: HKLM StartupApproved 写入失败: {result.ErrorMessage}");
            return result.Success;
        }

        /// <summary>
        /// Disabling moves the shortcut into a DisabledStartup folder under per-user or
        /// machine-wide application data and records the move. Enabling finds that record and moves
        /// the file back. Having nothing to move counts as success in both directions.
        /// </summary>
        private static async Task<bool> ToggleStartupFolderAsync(StartupAppEntry entry, bool user, bool enable)
        {
            var dir = GetStartupFolder(user);
            if (dir == null || !Directory.Exists(dir)) return false;

            // The shortcut file is looked up by the entry name, or else by its target, because a
            // merged entry may take its name from a registry value.
            var sourceFile = Path.Combine(dir, FindShortcutFileName(dir, entry));
            var disabledDir = user
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MomiDesk", "DisabledStartup")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MomiDesk", "DisabledStartup");
            var disabledFile = Path.Combine(disabledDir, Path.GetFileName(sourceFile));

            if (enable)
            {
                var map = LoadMoveMap();
                // The shortcut has already left the startup folder, so its name is looked up in
                // disabledDir.
                var fileName = FindShortcutFileName(disabledDir, entry);
                // A match needs both the file name and the original folder, so a shortcut of the
                // same name from the user and common folders keeps separate records.
                var record = map.FirstOrDefault(m =>
                    string.Equals(m.File, fileName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(m.FromDir, dir, StringComparison.OrdinalIgnoreCase));
                if (record == null) return true;

                var currentLoc = Path.Combine(record.ToDir, record.File);
                var origDest = Path.Combine(record.FromDir, record.File);
                var ok = await MoveWithFallbackAsync(currentLoc, origDest).ConfigureAwait(false);
                // The record is removed only after the move succeeded, so a failed restore can be
                // tried again.
                if (ok) { map.Remove(record); SaveMoveMap(map); }
                return ok;
            }
            else
            {
                if (!File.Exists(sourceFile)) return true;
                var ok = await MoveWithFallbackAsync(sourceFile, disabledFile).ConfigureAwait(false);
                if (ok)
                {
                    var map = LoadMoveMap();
                    // Older records for the same file and folder are dropped first, so each pair
                    // has at most one record.
                    map.RemoveAll(m =>
                        string.Equals(m.File, Path.GetFileName(sourceFile), StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(m.FromDir, dir, StringComparison.OrdinalIgnoreCase));
                    map.Add(new StartupMoveRecord(
                        File: Path.GetFileName(sourceFile),
                        FromDir: dir,
                        ToDir: disabledDir));
                    SaveMoveMap(map);
                }
                return ok;
            }
        }

        /// <summary>
        /// An existing destination file is deleted first. Access, Win32 and IO errors fall back to
        /// an elevated move, while other exception types reach the caller.
        /// </summary>
        private static async Task<bool> MoveWithFallbackAsync(string source, string dest)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(source, dest);
                return true;
            }
            catch (UnauthorizedAccessException) { }
            catch (System.ComponentModel.Win32Exception) { }
            catch (IOException) { }

            var ticket = new ElevatedTaskTicket
            {
                ActionType = ElevatedActionType.MoveFile,
                SourcePath = source,
                DestPath = dest
            };
            var result = await ElevatedActionDispatcher.ExecuteElevatedAsync(ticket).ConfigureAwait(false);
            if (!result.Success)
                App.Log($"自启管理: 启动文件夹移动失败: {result.ErrorMessage}");
            return result.Success;
        }

        /// <summary>
        /// A missing, unreadable or malformed map file is treated as an empty list.
        /// </summary>
        private static List<StartupMoveRecord> LoadMoveMap()
        {
            try
            {
                if (File.Exists(MapFilePath))
                {
                    var json = File.ReadAllText(MapFilePath);
                    return JsonSerializer.Deserialize<List<StartupMoveRecord>>(json) ?? new List<StartupMoveRecord>();
                }
            }
            catch { }
            return new List<StartupMoveRecord>();
        }

        /// <summary>
        /// The whole file is rewritten each time. If the save fails, it is only logged: the move
        /// stays done but unrecorded, so a later enable finds no record.
        /// </summary>
        private static void SaveMoveMap(List<StartupMoveRecord> map)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(MapFilePath)!);
                var json = JsonSerializer.Serialize(map, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(MapFilePath, json);
            }
            catch (Exception ex) { App.Log($"自启管理: 移动映射表保存失败（恢复时需手工定位）: {ex.Message}"); }
        }

        // ---------- 辅助 ----------

        private static string? GetStartupFolder(bool user)
        {
            // Returns null if the lookup throws. The callers also reject an empty or missing
            // folder.
            try
            {
                return user
                    ? Environment.GetFolderPath(Environment.SpecialFolder.Startup)
                    : Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
            }
            catch { return null; }
        }

        private static string? NullIfBlank(string? value)
            => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>
        /// Holds the shortcut's target path and its argument string, either of which may be empty.
        /// </summary>
        private readonly record struct ShortcutTarget(string Target, string Arguments);

        /// <summary>解析 .lnk 快捷方式的 TargetPath 和 Arguments（使用 COM Shell）。</summary>
        private static ShortcutTarget? ResolveShortcut(string lnkPath)
        {
            try
            {
                // Creates a late-bound COM object from a CLSID. Its CreateShortcut call opens the
                // .lnk, and TargetPath and Arguments are read through reflection. A null property
                // becomes "". Any failure returns null, and callers then fall back to the .lnk
                // path.
                var shellType = Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"));
                if (shellType == null) return null;
                var shellObj = Activator.CreateInstance(shellType);
                if (shellObj == null) return null;
                try
                {
                    var link = shellType.InvokeMember(
                        "CreateShortcut",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null, shellObj, new object[] { lnkPath });
                    if (link == null) return null;
                    try
                    {
                        var targetPath = (string)(link.GetType().InvokeMember(
                            "TargetPath",
                            System.Reflection.BindingFlags.GetProperty,
                            null, link, null) ?? "");
                        var args = (string)(link.GetType().InvokeMember(
                            "Arguments",
                            System.Reflection.BindingFlags.GetProperty,
                            null, link, null) ?? "");
                        return new ShortcutTarget(targetPath, args);
                    }
                    finally
                    {
                        // Both COM objects are released in finally blocks so they are freed even
                        // when a property read throws. Errors during release are ignored.
                        try { link.GetType().InvokeMember("Release", System.Reflection.BindingFlags.InvokeMethod, null, link, null); }
                        catch { }
                    }
                }
                finally
                {
                    try { MarshalRelease(shellObj); }
                    catch { }
                }
            }
            catch { return null; }
        }

        private static void MarshalRelease(object comObject)
        {
            // The OperatingSystem check guards ReleaseComObject, which is a Windows-only call.
            if (OperatingSystem.IsWindows())
                System.Runtime.InteropServices.Marshal.ReleaseComObject(comObject);
        }
    }

    /// <summary>
    /// Serialised to the move-map JSON under the property names File, FromDir and ToDir. Renaming
    /// them would stop existing map files from loading those values.
    /// </summary>
    public sealed record StartupMoveRecord(
        string File,
        string FromDir,
        string ToDir);

    /// <summary>
    /// Holds four flags with no behaviour of their own.
    /// </summary>
    public class TelemetryStatusModel
    {
        public bool DisableDiagnosticsTelemetry { get; set; }
        public bool DisableWebSearchInStartMenu { get; set; }
        public bool DisableContentDeliverySuggestions { get; set; }
        public bool DisableGameDvr { get; set; }
    }
}
