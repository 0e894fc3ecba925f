/*
 * Runs privileged operations in a second instance of the executable started through the shell's
 * runas verb, exchanging work and results through JSON files in a per-user folder.
 * ExecuteElevatedAsync writes a ticket file whose name ends with the SHA-256 of its bytes,
 * launches the worker with that path, then polls for a progress log and a result file until the
 * worker exits or the timeout passes, and deletes all three files afterward. RunWorker, inside the
 * elevated process, rechecks the digest, dispatches on the action type to one of the Execute
 * methods and writes the result file the caller waits for.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace SydaFen.Services.Elevated
{
    /// <summary>
    /// 调度器：负责通过 UAC 启动提权子进程，并与其通过临时文件通信。
    /// 彻底摒弃会导致 Add-MpPreference 阻塞/超时的 Named Pipe IPC。
    /// </summary>
    public static class ElevatedActionDispatcher
    {
        /// <summary>
        /// Used by both sides: the worker derives its result and progress paths from the ticket's
        /// directory, which is this folder when started by ExecuteElevatedAsync.
        /// </summary>
        private static readonly string WorkerDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MomiDesk", "worker");

        private static void EnsureWorkerDir()
        {
            if (!Directory.Exists(WorkerDir)) Directory.CreateDirectory(WorkerDir);
        }

        /// <summary>
        /// 请求执行一个提权任务。通过生成 UAC 管理员进程。
        /// </summary>
        public static async Task<ElevatedTaskResult> ExecuteElevatedAsync(
            ElevatedTaskTicket ticket,
            TimeSpan? timeout = null,
            IProgress<string>? progress = null)
        {
            EnsureWorkerDir();
            // The 60-second default covers the whole run, UAC prompt included; when it expires the
            // worker is killed and a timeout result returned.
            timeout ??= TimeSpan.FromSeconds(60); // 增大系统清理的最大超时到 60 秒

            // Stays empty until the ticket is written, so the cleanup's File.Exists check is
            // simply false if serialization throws first.
            string ticketFile = "";
            // Both names are keyed by ticket.Id alone and match the names RunWorker builds from
            // the Id it reads back from the ticket.
            string resultFile = Path.Combine(WorkerDir, $"result_{ticket.Id}.json");
            string progressFile = Path.Combine(WorkerDir, $"progress_{ticket.Id}.log");
            
            // Counts non-blank lines already reported; each poll rereads the whole log and reports
            // only lines past this count.
            int lastLineCount = 0;
            string lastReportedLine = "";

            try
            {
                // 写入任务包
                // 文件名携带内容摘要，Worker 据此校验任务包内容与启动参数一致
                byte[] ticketBytes = JsonSerializer.SerializeToUtf8Bytes(ticket, new JsonSerializerOptions { WriteIndented = true });
                // Example: Id abc and digest D give ticket_abc_D.json; RunWorker takes the text
                // after the last underscore as the digest to compare.
                ticketFile = Path.Combine(WorkerDir, $"ticket_{ticket.Id}_{TicketDigest(ticketBytes)}.json");
                await File.WriteAllBytesAsync(ticketFile, ticketBytes).ConfigureAwait(false);

                // 启动新的管理员身份的 Worker 进程
                string exePath = Process.GetCurrentProcess().MainModule?.FileName
                                 ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MomiDesk.exe");

                // UseShellExecute must be true for the runas verb to raise the UAC prompt, which
                // also rules out redirecting the worker's output, so results travel through files.
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = $"--elevated-worker \"{ticketFile}\"",
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                Process? proc;
                // A Win32Exception with native code 1223 from the launch is reported as the user
                // cancelling elevation; other launch exceptions reach the outer catch.
                try
                {
                    proc = Process.Start(psi);
                }
                catch (System.ComponentModel.Win32Exception wex) when (wex.NativeErrorCode == 1223)
                {
                    return new ElevatedTaskResult { Success = false, ErrorMessage = "用户已取消管理员授权 (UAC 取消)" };
                }

                if (proc == null)
                    return new ElevatedTaskResult { Success = false, ErrorMessage = "启动提权 Worker 进程失败" };

                // 轮询等待结果（无需 Pipe 连接，因为是以管理员身份启动的）
                var start = DateTime.UtcNow;
                // Each pass reads progress, checks for a result file, checks for exit, then sleeps
                // 150 ms; with the 60 s default that is at most about 400 passes.
                while (DateTime.UtcNow - start < timeout.Value)
                {
                    // 1. 读取进度日志
                    if (progress != null && File.Exists(progressFile))
                    {
                        try
                        {
                            // ReadWrite sharing lets the worker keep appending while this side
                            // reads; any read error is ignored and the file is retried on the next
                            // pass.
                            using var fs = new FileStream(progressFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                            using var sr = new StreamReader(fs);
                            var lines = new List<string>();
                            string? l;
                            while ((l = sr.ReadLine()) != null) { if (!string.IsNullOrWhiteSpace(l)) lines.Add(l); }
                            // Example: with 3 lines already reported and 5 now present, the fourth
                            // and fifth lines are reported and the count becomes 5.
                            if (lines.Count > lastLineCount)
                            {
                                for (int i = lastLineCount; i < lines.Count; i++) progress.Report(lines[i]);
                                lastLineCount = lines.Count;
                                lastReportedLine = lines[^1];
                            }
                        }
                        catch { }
                    }

                    // 2. 检查结果文件
                    if (File.Exists(resultFile))
                    {
                        // The short wait gives the worker time to finish writing; a result that
                        // deserializes to null is ignored and polling continues.
                        await Task.Delay(50).ConfigureAwait(false); // 防读写竞态
                        var resJson = await File.ReadAllTextAsync(resultFile).ConfigureAwait(false);
                        var res = JsonSerializer.Deserialize<ElevatedTaskResult>(resJson);
                        if (res != null) return res;
                    }

                    // After exit the result file gets one more look after 100 ms; without it,
                    // success falls back to exit code 0, and for example exit code 2 from a digest
                    // mismatch yields a failure naming code 2.
                    if (proc.HasExited)
                    {
                        await Task.Delay(100).ConfigureAwait(false);
                        if (File.Exists(resultFile))
                        {
                            var resJson = await File.ReadAllTextAsync(resultFile).ConfigureAwait(false);
                            var res = JsonSerializer.Deserialize<ElevatedTaskResult>(resJson);
                            if (res != null) return res;
                        }
                        return new ElevatedTaskResult { Success = proc.ExitCode == 0, ErrorMessage = proc.ExitCode == 0 ? null : $"Worker 异常退出 (Code {proc.ExitCode})" };
                    }

                    await Task.Delay(150).ConfigureAwait(false);
                }

                // Any failure to kill is ignored; the timeout result is returned either way.
                try { proc.Kill(); } catch { }
                return new ElevatedTaskResult { Success = false, ErrorMessage = "提权任务执行超时" };
            }
            catch (Exception ex)
            {
                // Serialization, file IO, launch and result-parsing exceptions all become a failed
                // result carrying the message instead of escaping to the caller.
                return new ElevatedTaskResult { Success = false, ErrorMessage = ex.Message };
            }
            finally
            {
                // Runs on every outcome, each delete guarded on its own so one failure does not
                // stop the others.
                try { if (File.Exists(ticketFile)) File.Delete(ticketFile); } catch { }
                try { if (File.Exists(resultFile)) File.Delete(resultFile); } catch { }
                try { if (File.Exists(progressFile)) File.Delete(progressFile); } catch { }
            }
        }

        /// <summary>
        /// 在提权进程中被调用的入口。读取任务包，执行操作，写入结果文件。
        /// </summary>
        public static int RunWorker(string ticketPath)
        {
            // Exit codes: 1 for a missing ticket or a failed action, 2 for a digest mismatch or
            // null ticket, 0 on success.
            if (!File.Exists(ticketPath)) return 1;

            // Starts as a failure so an unmatched action or an exception is reported as failed.
            var result = new ElevatedTaskResult { Success = false };
            // Stays empty if the ticket cannot be read or parsed, so the result file is then named
            // result_.json, which the caller polling for its own Id does not match; it then relies
            // on the exit code.
            string taskId = "";
            try
            {
                byte[] raw = File.ReadAllBytes(ticketPath);
                string name = Path.GetFileNameWithoutExtension(ticketPath);
                // The digest is recomputed from the bytes on disk and compared case-insensitively
                // with the name's last segment; a mismatch returns 2 before any action runs and
                // without writing a result file.
                int sep = name.LastIndexOf('_');
                if (sep < 0 || !string.Equals(name[(sep + 1)..], TicketDigest(raw), StringComparison.OrdinalIgnoreCase))
                    return 2;
                // Decoded as UTF-8, the encoding SerializeToUtf8Bytes produced on the caller's
                // side.
                string json = Encoding.UTF8.GetString(raw);
                var ticket = JsonSerializer.Deserialize<ElevatedTaskTicket>(json);
                if (ticket == null) return 2;
                taskId = ticket.Id;

                // 如果是清理任务，创建一个日志回调
                string progressPath = "";
                Action<string>? progressCallback = null;
                // Only SystemCleanup gets a progress callback; every other action returns a single
                // result without progress lines.
                switch (ticket.ActionType)
                {
                    case ElevatedActionType.SetRegistryValue: result = ExecuteSetRegistryValue(ticket); break;
                    case ElevatedActionType.RenameRegistryKey: result = ExecuteRenameRegistryKey(ticket); break;
                    case ElevatedActionType.DeleteRegistryKey: result = ExecuteDeleteRegistryKey(ticket); break;
                    case ElevatedActionType.SetServiceStartType: result = ExecuteSetService(ticket); break;
                    case ElevatedActionType.SetReservedStorageState: result = ExecuteSetReservedStorage(ticket); break;
                    case ElevatedActionType.MoveFile: result = ExecuteMoveFile(ticket); break;
                    case ElevatedActionType.SystemCleanup:
                        string dir = Path.GetDirectoryName(ticketPath) ?? WorkerDir;
                        // Same directory and Id as the path ExecuteElevatedAsync polls; each line
                        // is appended with a newline, and write errors are dropped so logging
                        // cannot fail the cleanup.
                        progressPath = Path.Combine(dir, $"progress_{ticket.Id}.log");
                        progressCallback = (line) => {
                            try { File.AppendAllText(progressPath, line + "\n"); } catch {}
                        };
                        result = SydaFen.Services.Maintenance.Clean.SystemCleanWorker.Run(ticket, progressCallback);
                        break;
                    default: result.ErrorMessage = "未知操作类型"; break;
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }

            // 将结果写入磁盘，供主进程轮询
            try
            {
                // Written beside the ticket so the caller finds it; a write failure is ignored and
                // the caller falls back to the worker's exit code.
                string resultPath = Path.Combine(Path.GetDirectoryName(ticketPath) ?? WorkerDir, $"result_{taskId}.json");
                File.WriteAllText(resultPath, JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }

            return result.Success ? 0 : 1;
        }

        // ============================================================
        // 操作实现 (以管理员权限运行)
        // ============================================================

        private static ElevatedTaskResult ExecuteSetRegistryValue(ElevatedTaskTicket ticket)
        {
            if (string.IsNullOrEmpty(ticket.TargetKeyPath) || string.IsNullOrEmpty(ticket.ValueName))
                return new ElevatedTaskResult { Success = false, ErrorMessage = "缺少注册表路径或值名称" };

            // The 64-bit registry view is opened explicitly, so the same key is reached whatever
            // the process bitness.
            var (hive, subKey) = ParseRegistryPath(ticket.TargetKeyPath);
            using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, Microsoft.Win32.RegistryView.Registry64);
            // Opens the key writable, creating any missing part of the path.
            using var key = baseKey.CreateSubKey(subKey, true);
            if (key == null) return new ElevatedTaskResult { Success = false, ErrorMessage = $"无法打开或创建注册表项: {ticket.TargetKeyPath}" };

            // Matching is case-insensitive through ToLowerInvariant; a missing or unrecognized
            // kind falls back to DWord.
            var kind = ticket.ValueKind?.ToLowerInvariant() switch
            {
                "dword" => Microsoft.Win32.RegistryValueKind.DWord,
                "qword" => Microsoft.Win32.RegistryValueKind.QWord,
                "string" => Microsoft.Win32.RegistryValueKind.String,
                "binary" => Microsoft.Win32.RegistryValueKind.Binary,
                _ => Microsoft.Win32.RegistryValueKind.DWord
            };

            // Unparsable numbers become 0 instead of failing, so ValueData "abc" with kind dword
            // writes 0; binary data is hex text decoded by HexToBytes, and the default branch
            // covers String.
            object objValue = kind switch
            {
                Microsoft.Win32.RegistryValueKind.DWord => int.TryParse(ticket.ValueData, out int di) ? di : 0,
                Microsoft.Win32.RegistryValueKind.QWord => long.TryParse(ticket.ValueData, out long ql) ? ql : 0,
                Microsoft.Win32.RegistryValueKind.Binary => HexToBytes(ticket.ValueData ?? ""),
                _ => ticket.ValueData ?? string.Empty
            };

            key.SetValue(ticket.ValueName, objValue, kind);
            return new ElevatedTaskResult { Success = true };
        }

        /// <summary>
        /// Uppercase hex of the SHA-256 hash; RunWorker compares it case-insensitively.
        /// </summary>
        private static string TicketDigest(byte[] content)
        {
            return Convert.ToHexString(SHA256.HashData(content));
        }

        internal static byte[] HexToBytes(string hex)
        {
            if (string.IsNullOrEmpty(hex)) return Array.Empty<byte>();
            // Odd-length input gets a leading zero: "ABC" becomes "0ABC" and yields bytes 0x0A and
            // 0xBC; non-hex characters make Convert.ToByte throw.
            if (hex.Length % 2 != 0) hex = "0" + hex;
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        private static ElevatedTaskResult ExecuteMoveFile(ElevatedTaskTicket ticket)
        {
            if (string.IsNullOrEmpty(ticket.SourcePath) || string.IsNullOrEmpty(ticket.DestPath))
                return new ElevatedTaskResult { Success = false, ErrorMessage = "缺少移动源/目标路径" };

            try
            {
                // Moves when the source exists, reports success when only the destination exists
                // so a repeated ticket still succeeds, and fails otherwise.
                if (File.Exists(ticket.SourcePath))
                {
                    string? dir = Path.GetDirectoryName(ticket.DestPath);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    File.Move(ticket.SourcePath, ticket.DestPath);
                    return new ElevatedTaskResult { Success = true };
                }
                else if (File.Exists(ticket.DestPath))
                {
                    // 目标已存在但源不在，可能之前已经成功移动
                    return new ElevatedTaskResult { Success = true };
                }
                else
                {
                    return new ElevatedTaskResult { Success = false, ErrorMessage = "源文件不存在: " + ticket.SourcePath };
                }
            }
            catch (Exception ex)
            {
                return new ElevatedTaskResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        private static ElevatedTaskResult ExecuteRenameRegistryKey(ElevatedTaskTicket ticket)
        {
            if (string.IsNullOrEmpty(ticket.TargetKeyPath) || string.IsNullOrEmpty(ticket.OldKeyName) || string.IsNullOrEmpty(ticket.NewKeyName))
                return new ElevatedTaskResult { Success = false, ErrorMessage = "缺少重命名路径信息" };
                
            // Path.Combine joins with a backslash, so TargetKeyPath "HKLM\Software" and name "A"
            // give "HKLM\Software\A"; these paths go to reg.exe as given rather than through
            // ParseRegistryPath.
            string oldPath = Path.Combine(ticket.TargetKeyPath, ticket.OldKeyName);
            string newPath = Path.Combine(ticket.TargetKeyPath, ticket.NewKeyName);
            
            // 使用 reg.exe 来实现重命名，因为 .NET 没有直接重命名底层 Registry 方法
            var psiCopy = new ProcessStartInfo { FileName = "reg.exe", ArgumentList = { "copy", oldPath, newPath, "/s", "/f" }, CreateNoWindow = true, UseShellExecute = false };
            using var pCopy = Process.Start(psiCopy);
            pCopy?.WaitForExit(5000);
            
            // The old key is deleted only after the copy exits with code 0; the delete's exit code
            // is not checked, so success reflects the copy step.
            if (pCopy?.ExitCode == 0)
            {
                var psiDel = new ProcessStartInfo { FileName = "reg.exe", ArgumentList = { "delete", oldPath, "/f" }, CreateNoWindow = true, UseShellExecute = false };
                using var pDel = Process.Start(psiDel);
                pDel?.WaitForExit(5000);
                return new ElevatedTaskResult { Success = true };
            }
            return new ElevatedTaskResult { Success = false, ErrorMessage = "重命名注册表键失败 (reg copy 失败)" };
        }

        private static ElevatedTaskResult ExecuteDeleteRegistryKey(ElevatedTaskTicket ticket)
        {
            if (string.IsNullOrEmpty(ticket.TargetKeyPath))
                return new ElevatedTaskResult { Success = false, ErrorMessage = "缺少注册表路径" };

            var (hive, subKey) = ParseRegistryPath(ticket.TargetKeyPath);
            using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, Microsoft.Win32.RegistryView.Registry64);
            // Passing false means a missing key is not an error, so deleting an absent key still
            // reports success.
            baseKey.DeleteSubKeyTree(subKey, false);
            return new ElevatedTaskResult { Success = true };
        }

        private static ElevatedTaskResult ExecuteSetService(ElevatedTaskTicket ticket)
        {
            if (string.IsNullOrEmpty(ticket.ServiceName))
                return new ElevatedTaskResult { Success = false, ErrorMessage = "缺少服务名称" };

            // Codes 2, 3 and 4 map to the sc.exe start types auto, demand and disabled; any other
            // value falls back to disabled.
            string startType = ticket.ServiceStartType switch
            {
                2 => "auto",
                3 => "demand",
                4 => "disabled",
                _ => "disabled"
            };

            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = "sc.exe",
                ArgumentList = { "config", ticket.ServiceName, "start=", startType },
                CreateNoWindow = true,
                UseShellExecute = false
            });
            p?.WaitForExit(5000);

            // Only code 4 also stops the service; the returned success comes from the config
            // call's exit code alone.
            if (ticket.ServiceStartType == 4)
            {
                using var pStop = Process.Start(new ProcessStartInfo
                {
                    FileName = "sc.exe",
                    ArgumentList = { "stop", ticket.ServiceName },
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
                pStop?.WaitForExit(5000);
            }
            return new ElevatedTaskResult { Success = p?.ExitCode == 0 };
        }

        private static ElevatedTaskResult ExecuteSetReservedStorage(ElevatedTaskTicket ticket)
        {
            // 使用 DISM 来切换预留磁盘状态
            string state = ticket.EnableReservedStorage ? "Enabled" : "Disabled";
            // Waits for DISM without a timeout, unlike the other tools here, so only the caller's
            // overall deadline bounds this action.
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = "DISM.exe",
                Arguments = $"/Online /Set-ReservedStorageState /State:{state}",
                CreateNoWindow = true,
                UseShellExecute = false
            });
            p?.WaitForExit();
            // A process that failed to start or a nonzero exit code is reported as failure, with
            // the code in the message.
            return new ElevatedTaskResult { Success = p?.ExitCode == 0, ErrorMessage = p?.ExitCode == 0 ? null : $"DISM 返回码: {p?.ExitCode}" };
        }

        /// <summary>
        /// Accepts short or long names of three hives and drops the first path segment; example:
        /// "HKCU\Software\X" gives CurrentUser and "Software\X", and any other path is used whole
        /// as a LocalMachine subkey.
        /// </summary>
        private static (Microsoft.Win32.RegistryHive hive, string subKey) ParseRegistryPath(string path)
        {
            if (path.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase) || path.StartsWith(@"HKEY_LOCAL_MACHINE\", StringComparison.OrdinalIgnoreCase))
                return (Microsoft.Win32.RegistryHive.LocalMachine, path[(path.IndexOf('\\') + 1)..]);
            if (path.StartsWith(@"HKCU\", StringComparison.OrdinalIgnoreCase) || path.StartsWith(@"HKEY_CURRENT_USER\", StringComparison.OrdinalIgnoreCase))
                return (Microsoft.Win32.RegistryHive.CurrentUser, path[(path.IndexOf('\\') + 1)..]);
            if (path.StartsWith(@"HKCR\", StringComparison.OrdinalIgnoreCase) || path.StartsWith(@"HKEY_CLASSES_ROOT\", StringComparison.OrdinalIgnoreCase))
                return (Microsoft.Win32.RegistryHive.ClassesRoot, path[(path.IndexOf('\\') + 1)..]);
            return (Microsoft.Win32.RegistryHive.LocalMachine, path);
        }
    }
}
