/*
 * Runs privileged registry, service, reserved-storage and file-move actions in a second, elevated
 * copy of the same executable, with files in a per-user directory as the only channel between the
 * two processes. The unelevated caller serializes a ticket to JSON, names the file after the
 * ticket id and the SHA-256 of its bytes, starts the executable with the runas verb and the ticket
 * path, then polls for a result file named by the ticket id. The worker side reads the ticket,
 * checks that its content still hashes to the name, dispatches on the action type and writes its
 * result beside the ticket before returning an exit code. The caller deletes both files on every
 * outcome.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Diagnostics;

namespace SydaFen.Services.Elevated;

/// <summary>
/// 提权执行分发器 (主进程调用 + Worker 进程处理)
/// </summary>
public static class ElevatedActionDispatcher
{
    // 📂 工作目录 (为方便非提权进程存取票据并被提权进程读取)
    // %AppData%\MomiDesk\worker
    private static readonly string WorkerDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MomiDesk", "worker");

    /// <summary>
    /// Both sides exchange tickets and results through this directory, so it must exist before the
    /// caller writes the ticket.
    /// </summary>
    private static void EnsureWorkerDir()
    {
        if (!Directory.Exists(WorkerDir))
        {
            Directory.CreateDirectory(WorkerDir);
        }
    }

    /// <summary>
    /// 【非提权主进程调用】单次授权执行提权动作
    /// </summary>
    public static async Task<ElevatedTaskResult> ExecuteElevatedAsync(ElevatedTaskTicket ticket, TimeSpan? timeout = null)
    {
        // A null timeout becomes 60 seconds, the bound used by the polling loop below.
        timeout ??= TimeSpan.FromSeconds(60);
        EnsureWorkerDir();

        var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
        // The hash is taken over exactly the bytes written to disk, so RunWorker can recompute it
        // from the file content alone and compare it with the name.
        var ticketBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(ticket, jsonOptions));
        var ticketHash = Convert.ToHexString(SHA256.HashData(ticketBytes));

        // For id "abc" this gives ticket_abc_<64 uppercase hex chars>.json; TicketMatchesName
        // reads the hash from after the last underscore, so the hash must stay the final segment.
        var ticketFile = Path.Combine(WorkerDir, $"ticket_{ticket.Id}_{ticketHash}.json");
        // The worker builds this same name from ticket.Id in the ticket's directory, so both sides
        // find the result through the id alone.
        var resultFile = Path.Combine(WorkerDir, $"result_{ticket.Id}.json");

        try
        {
            // 1. 写入票据请求文件
            await File.WriteAllBytesAsync(ticketFile, ticketBytes).ConfigureAwait(false);

            // 2. 拉起带 --elevated-worker 参数的提权 Worker 进程 (Verb = runas 弹窗)
            var exePath = Process.GetCurrentProcess().MainModule?.FileName
                       ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MomiDesk.exe");

            // The ticket path is quoted so a path with spaces reaches the worker as one argument.
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = $"--elevated-worker \"{ticketFile}\"",
                UseShellExecute = true, // 必须启用 ShellExecute 才能支持 Verb = runas
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };

            Process? proc;
            try
            {
                // Error 1223 is the Win32 code raised when the user declines the elevation prompt;
                // it is mapped to a cancellation result instead of reaching the general catch
                // below.
                proc = Process.Start(psi);
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // 用户点击了 UAC 弹窗的 "否 / 取消"
                return new ElevatedTaskResult { Success = false, ErrorMessage = "用户已取消管理员授权 (UAC 取消)" };
            }

            // With shell execute, Process.Start can return null when no new process handle is
            // obtained.
            if (proc == null)
            {
                return new ElevatedTaskResult { Success = false, ErrorMessage = "启动提权 Worker 进程失败" };
            }

            // 3. 等待 Worker 处理并回写结果文件
            var startTime = DateTime.UtcNow;
            // Each pass checks for a result first, then whether the worker has exited, then sleeps
            // 150 ms; with the 60 s default that is at most about 400 passes.
            while (DateTime.UtcNow - startTime < timeout.Value)
            {
                if (File.Exists(resultFile))
                {
                    // The short pause gives the worker time to finish writing before the read; a
                    // JSON null deserializes to null and polling simply continues.
                    await Task.Delay(50).ConfigureAwait(false);
                    var resultJson = await File.ReadAllTextAsync(resultFile).ConfigureAwait(false);
                    var result = JsonSerializer.Deserialize<ElevatedTaskResult>(resultJson);
                    if (result != null)
                    {
                        return result;
                    }
                }

                // The worker writes its result before it exits, but this pass's earlier check may
                // have run just before that write, so an exited worker gets one more look after a
                // 100 ms pause.
                if (proc.HasExited)
                {
                    await Task.Delay(100).ConfigureAwait(false);
                    if (File.Exists(resultFile))
                    {
                        var resultJson = await File.ReadAllTextAsync(resultFile).ConfigureAwait(false);
                        var result = JsonSerializer.Deserialize<ElevatedTaskResult>(resultJson);
                        if (result != null) return result;
                    }

                    // With no readable result, the exit code decides: 0 is success, anything else
                    // (RunWorker uses 1 for failure and 2 for a rejected ticket) becomes an error
                    // carrying the code.
                    return new ElevatedTaskResult 
                    { 
                        Success = proc.ExitCode == 0, 
                        ErrorMessage = proc.ExitCode == 0 ? null : $"Worker 异常退出 (Code {proc.ExitCode})" 
                    };
                }

                await Task.Delay(150).ConfigureAwait(false);
            }

            // 超时，杀死 Worker (防悬挂)
            try { proc.Kill(); } catch { }
            // Reached only once the time bound runs out; any failure of Kill, such as the worker
            // having just exited, is swallowed.
            return new ElevatedTaskResult { Success = false, ErrorMessage = "提权任务执行超时 (60s 看门狗)" };
        }
        catch (Exception ex)
        {
            // Exceptions from writing the ticket or reading and parsing the result become a failed
            // result carrying the exception message instead of propagating.
            return new ElevatedTaskResult { Success = false, ErrorMessage = ex.Message };
        }
        finally
        {
            // 4. 清除本地票据/结果文件，防止提权残留
            try { if (File.Exists(ticketFile)) File.Delete(ticketFile); } catch { }
            // This finally runs after every return above, including UAC cancellation and timeout,
            // so neither file stays in the directory.
            try { if (File.Exists(resultFile)) File.Delete(resultFile); } catch { }
        }
    }

    /// <summary>
    /// 【提权 Worker 进程调用】读取任务票据 -> 执行相应操作 -> 写出结果文件
    /// </summary>
    public static int RunWorker(string ticketPath)
    {
        // Exits with 1 without writing a result, because no ticket id is known to name one.
        if (!File.Exists(ticketPath)) return 1;

        // Starts as a failure so that an unknown action type or an exception before any handler
        // returns still reports Success false.
        ElevatedTaskResult result = new() { Success = false };
        // Stays empty until the ticket is parsed, so a failure before that point writes
        // result_.json.
        var ticketId = "";

        try
        {
            var ticketBytes = File.ReadAllBytes(ticketPath);
            // A ticket whose content no longer hashes to the value in its name is rejected with 2;
            // the return skips the result write below, leaving the caller to the exit code.
            if (!TicketMatchesName(ticketPath, ticketBytes))
            {
                return 2;
            }

            var ticket = JsonSerializer.Deserialize<ElevatedTaskTicket>(ticketBytes);
            if (ticket == null)
            {
                return 2;
            }

            ticketId = ticket.Id;

            // Each handler builds its own result; exceptions from any of them land in the catch
            // below with their message.
            switch (ticket.ActionType)
            {
                case ElevatedActionType.SetRegistryValue:
                    result = ExecuteSetRegistryValue(ticket);
                    break;
                case ElevatedActionType.RenameRegistryKey:
                    result = ExecuteRenameRegistryKey(ticket);
                    break;
                case ElevatedActionType.DeleteRegistryKey:
                    result = ExecuteDeleteRegistryKey(ticket);
                    break;
                case ElevatedActionType.SetServiceStartType:
                    result = ExecuteSetService(ticket);
                    break;
                case ElevatedActionType.SetReservedStorageState:
                    result = ExecuteSetReservedStorage(ticket);
                    break;
                case ElevatedActionType.MoveFile:
                    result = ExecuteMoveFile(ticket);
                    break;
                default:
                    // Success keeps the false set at the start.
                    result.ErrorMessage = "未知操作类型";
                    break;
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        // 写入执行结果
        try
        {
            // The result goes into the ticket's own directory, falling back to WorkerDir only when
            // the path has no directory part.
            var resultFile = Path.Combine(Path.GetDirectoryName(ticketPath) ?? WorkerDir, $"result_{ticketId}.json");
            var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
            var resultJson = JsonSerializer.Serialize(result, jsonOptions);
            // Write failures are ignored; the caller then falls back to this process's exit code.
            File.WriteAllText(resultFile, resultJson);
        }
        catch
        {
            // 忽略
        }

        // The 0/1 exit code is what the caller's exit-code fallback reads as success or failure.
        return result.Success ? 0 : 1;
    }

    /// <summary>
    /// For "ticket_abc_9F3A…" the last underscore splits off "9F3A…", which is compared
    /// case-insensitively with the uppercase hex from Convert.ToHexString; a name with no
    /// underscore never matches.
    /// </summary>
    private static bool TicketMatchesName(string ticketPath, byte[] content)
    {
        var name = Path.GetFileNameWithoutExtension(ticketPath);
        var sep = name.LastIndexOf('_');
        if (sep < 0) return false;
        var expected = name.Substring(sep + 1);
        var actual = Convert.ToHexString(SHA256.HashData(content));
        return string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
    }

    // ----------------------------------------
    // 🔧 提权执行细则
    // ----------------------------------------

    private static ElevatedTaskResult ExecuteSetRegistryValue(ElevatedTaskTicket ticket)
    {
        // Both the key path and the value name are required, so an empty name cannot target a
        // key's default value.
        if (string.IsNullOrEmpty(ticket.TargetKeyPath) || string.IsNullOrEmpty(ticket.ValueName))
        {
            return new ElevatedTaskResult { Success = false, ErrorMessage = "缺少注册表路径或值名称" };
        }

        var (hive, subKeyPath) = ParseRegistryPath(ticket.TargetKeyPath);

        // Registry64 selects the 64-bit view whatever this process's bitness; CreateSubKey opens
        // an existing key or creates any missing part of the path.
        using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
        using (var key = baseKey.CreateSubKey(subKeyPath, writable: true))
        {
            if (key == null)
            {
                return new ElevatedTaskResult { Success = false, ErrorMessage = $"无法打开或创建注册表项: {ticket.TargetKeyPath}" };
            }

            // 根据 ValueKind 转换数据类型
            var kind = ticket.ValueKind?.ToLowerInvariant() switch
            {
                "dword" => RegistryValueKind.DWord,
                "qword" => RegistryValueKind.QWord,
                "string" => RegistryValueKind.String,
                "binary" => RegistryValueKind.Binary,
                _ => RegistryValueKind.DWord // 默认
            };

            // ValueKind matches case-insensitively; null or an unrecognized kind is written as
            // DWord, and the data is converted to match the chosen kind.
            object data;
            switch (kind)
            {
                case RegistryValueKind.DWord:
                    // Plain decimal parsing: "0x10" or text outside the int range fails and writes
                    // 0 rather than raising an error.
                    data = int.TryParse(ticket.ValueData, out var dw) ? dw : 0;
                    break;
                case RegistryValueKind.QWord:
                    data = long.TryParse(ticket.ValueData, out var qw) ? qw : 0L;
                    break;
                case RegistryValueKind.Binary:
                    // Binary data arrives as a hex string; see HexToBytes for odd lengths and
                    // empty input.
                    data = HexToBytes(ticket.ValueData);
                    break;
                default:
                    // String kind writes the text unchanged, with null stored as an empty string.
                    data = ticket.ValueData ?? string.Empty;
                    break;
            }

            // The kind is passed explicitly so the stored type follows the ticket and not the CLR
            // type of the data.
            key.SetValue(ticket.ValueName, data, kind);
        }

        return new ElevatedTaskResult { Success = true };
    }

    /// <summary>
    /// Null or empty gives an empty array; an odd length gets a leading zero, so "ABC" becomes
    /// "0ABC" and then { 0x0A, 0xBC }; a non-hex pair makes Convert.ToByte throw FormatException,
    /// which RunWorker turns into the error message.
    /// </summary>
    internal static byte[] HexToBytes(string? hex)
    {
        if (string.IsNullOrEmpty(hex)) return Array.Empty<byte>();
        if (hex.Length % 2 != 0) hex = "0" + hex;
        byte[] bytes = new byte[hex.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
        {
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        }
        return bytes;
    }

    private static ElevatedTaskResult ExecuteMoveFile(ElevatedTaskTicket ticket)
    {
        if (string.IsNullOrEmpty(ticket.SourcePath) || string.IsNullOrEmpty(ticket.DestPath))
        {
            return new ElevatedTaskResult { Success = false, ErrorMessage = "缺少移动源/目标路径" };
        }

        try
        {
            // With the source present, the destination folder is created first and the file moved;
            // with only the destination present the move counts as already done, so repeating the
            // ticket still succeeds.
            if (File.Exists(ticket.SourcePath))
            {
                var dir = Path.GetDirectoryName(ticket.DestPath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // Without an overwrite flag, File.Move throws when the destination exists, and the
                // catch below returns that message.
                File.Move(ticket.SourcePath, ticket.DestPath);
                return new ElevatedTaskResult { Success = true };
            }
            else if (File.Exists(ticket.DestPath))
            {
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

    /// <summary>
    /// Renames by copying the whole subtree with reg.exe and then deleting the old key, so the new
    /// key exists before the old one goes away.
    /// </summary>
    private static ElevatedTaskResult ExecuteRenameRegistryKey(ElevatedTaskTicket ticket)
    {
        if (string.IsNullOrEmpty(ticket.TargetKeyPath) || string.IsNullOrEmpty(ticket.OldKeyName) || string.IsNullOrEmpty(ticket.NewKeyName))
        {
            return new ElevatedTaskResult { Success = false, ErrorMessage = "缺少重命名路径信息" };
        }

        // RegistryKey 没有 Rename 方法，调用 reg.exe 命令行来执行
        var oldPath = Path.Combine(ticket.TargetKeyPath, ticket.OldKeyName);
        // Path.Combine joins with a backslash: "HKLM\Software" and "Old" give "HKLM\Software\Old",
        // passed to reg.exe unparsed, so reg.exe reads the hive prefix itself.
        var newPath = Path.Combine(ticket.TargetKeyPath, ticket.NewKeyName);

        // /s copies all subkeys and values, and /f suppresses reg.exe's confirmation prompt.
        var psi = new ProcessStartInfo
        {
            FileName = "reg.exe",
            ArgumentList = { "copy", oldPath, newPath, "/s", "/f" },
            CreateNoWindow = true,
            UseShellExecute = false
        };
        using (var proc = Process.Start(psi))
        {
            proc?.WaitForExit(5000);
            // The old key is deleted only after the copy exits with 0, so a failed copy leaves the
            // original untouched.
            if (proc?.ExitCode == 0)
            {
                // 删除旧键
                var psiDel = new ProcessStartInfo
                {
                    FileName = "reg.exe",
                    ArgumentList = { "delete", oldPath, "/f" },
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                using (var procDel = Process.Start(psiDel))
                {
                    procDel?.WaitForExit(5000);
                    // Success is reported once the copy succeeded, whatever the exit code of the
                    // delete.
                    return new ElevatedTaskResult { Success = true };
                }
            }
        }

        return new ElevatedTaskResult { Success = false, ErrorMessage = "重命名注册表键失败 (reg copy 失败)" };
    }

    private static ElevatedTaskResult ExecuteDeleteRegistryKey(ElevatedTaskTicket ticket)
    {
        if (string.IsNullOrEmpty(ticket.TargetKeyPath))
        {
            return new ElevatedTaskResult { Success = false, ErrorMessage = "缺少注册表路径" };
        }

        var (hive, subKeyPath) = ParseRegistryPath(ticket.TargetKeyPath);
        using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
        {
            // A missing key is not an error, so deleting an already removed key still succeeds.
            baseKey.DeleteSubKeyTree(subKeyPath, throwOnMissingSubKey: false);
        }

        return new ElevatedTaskResult { Success = true };
    }

    private static ElevatedTaskResult ExecuteSetService(ElevatedTaskTicket ticket)
    {
        if (string.IsNullOrEmpty(ticket.ServiceName))
        {
            return new ElevatedTaskResult { Success = false, ErrorMessage = "缺少服务名称" };
        }

        // 4, 3 and 2 map to sc's disabled, demand and auto; any other number also maps to
        // disabled.
        var startMode = ticket.ServiceStartType switch
        {
            4 => "disabled",
            3 => "demand",
            2 => "auto",
            _ => "disabled"
        };

        // 通过 sc config 配置服务
        var psi = new ProcessStartInfo
        {
            FileName = "sc.exe",
            ArgumentList = { "config", ticket.ServiceName, "start=", startMode },
            CreateNoWindow = true,
            UseShellExecute = false
        };

        // "start=" and the mode go as separate arguments, matching sc's form of a space after the
        // equals sign.
        using (var proc = Process.Start(psi))
        {
            proc?.WaitForExit(5000);
            
            // 如果禁用，同时停止服务
            if (ticket.ServiceStartType == 4)
            {
                var psiStop = new ProcessStartInfo
                {
                    FileName = "sc.exe",
                    ArgumentList = { "stop", ticket.ServiceName },
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                using (var procStop = Process.Start(psiStop))
                {
                    procStop?.WaitForExit(5000);
                }
            }

            // Success reflects only the exit code of sc config, not of the stop.
            return new ElevatedTaskResult { Success = proc?.ExitCode == 0 };
        }
    }

    private static ElevatedTaskResult ExecuteSetReservedStorage(ElevatedTaskTicket ticket)
    {
        // 直接通过 DISM 切换保留存储状态
        var state = ticket.EnableReservedStorage ? "Enabled" : "Disabled";
        var psi = new ProcessStartInfo
        {
            FileName = "DISM.exe",
            Arguments = $"/Online /Set-ReservedStorageState /State:{state}",
            CreateNoWindow = true,
            UseShellExecute = false
        };

        using (var proc = Process.Start(psi))
        {
            // Waits with no time limit; the caller's timeout loop, which kills the worker, is what
            // bounds this step.
            proc?.WaitForExit();
            return new ElevatedTaskResult 
            { 
                Success = proc?.ExitCode == 0, 
                ErrorMessage = proc?.ExitCode == 0 ? null : $"DISM 返回码: {proc?.ExitCode}"
            };
        }
    }

    private static (RegistryHive hive, string subPath) ParseRegistryPath(string path)
    {
        // The hive prefix is cut off at the first backslash, so "HKEY_CURRENT_USER\Software\X"
        // gives (CurrentUser, "Software\X").
        if (path.StartsWith("HKLM\\", StringComparison.OrdinalIgnoreCase) || path.StartsWith("HKEY_LOCAL_MACHINE\\", StringComparison.OrdinalIgnoreCase))
        {
            var idx = path.IndexOf('\\');
            return (RegistryHive.LocalMachine, path.Substring(idx + 1));
        }
        if (path.StartsWith("HKCU\\", StringComparison.OrdinalIgnoreCase) || path.StartsWith("HKEY_CURRENT_USER\\", StringComparison.OrdinalIgnoreCase))
        {
            var idx = path.IndexOf('\\');
            return (RegistryHive.CurrentUser, path.Substring(idx + 1));
        }
        if (path.StartsWith("HKCR\\", StringComparison.OrdinalIgnoreCase) || path.StartsWith("HKEY_CLASSES_ROOT\\", StringComparison.OrdinalIgnoreCase))
        {
            var idx = path.IndexOf('\\');
            return (RegistryHive.ClassesRoot, path.Substring(idx + 1));
        }

        // 默认 HKLM
        return (RegistryHive.LocalMachine, path);
    }
}
