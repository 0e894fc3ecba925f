/*
 * Builds the list of CleanRule objects used for cleaning. BuiltIn takes JSON text from a config
 * file beside the program or, failing that, from an embedded resource, and passes it to
 * LoadFromJson, which maps the private DTO types to CleanRule and CleanTarget values. Every target
 * pattern read from JSON is screened by IsSafeTargetPattern, which rejects drive roots,
 * whole-folder tokens and system directories; entries left with no usable target are dropped. The
 * BuildSteamRule rule is always appended last, and its registry-derived targets go through the
 * same pattern check. Read, parse and registry errors are caught inside, so BuiltIn returns a list
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydaFen.Services.Maintenance.Clean
{
    public static class CleanRuleCatalog
    {
        /// <summary>
        /// Case-insensitive names, skipped comments and trailing commas let a hand-edited file
        /// parse; together with the JsonPropertyName attributes below, a key such as "ID" still
        /// binds to Id.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        /// <summary>
        /// 回归防护：JSON 配置里不允许出现这些绝对/过宽模式（防止运维误改 %WINDIR%/%SystemRoot% 等根目录）。
        /// </summary>
        private static readonly HashSet<string> DangerousExactTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "%WINDIR%",
            "%USERPROFILE%",
            "%APPDATA%",
            "%LOCALAPPDATA%",
            "%LOCALLOW%",
            "%PROGRAMDATA%",
            "%PROGRAMFILES%",
            "%PROGRAMFILESX86%",
            "%DOCUMENTS%"
        };

        /// <summary>
        /// Matched either as the exact path or as the path followed by a backslash, so
        /// "C:\Windows\System32\drivers" is rejected while "C:\Windows\System32Tools" is not caught
        /// by this list.
        /// </summary>
        private static readonly string[] DangerousPrefixes = new[]
        {
            "%WINDIR%\\System32",
            "%WINDIR%\\SysWOW64",
            "%WINDIR%\\WinSxS",
            "C:\\Windows\\System32",
            "C:\\Windows\\SysWOW64",
            "C:\\Windows\\WinSxS"
        };

        /// <summary>
        /// 加载内置规则表 + 构造 Steam 动态规则。
        /// 优先级：程序目录下的 config/clean_rules.json → 内置 Resources/clean_rules.json。
        /// </summary>
        public static IReadOnlyList<CleanRule> BuiltIn()
        {
            var rules = new List<CleanRule>();
            // The external file wins whenever it exists and can be read; the embedded resource is
            // read only when that returns null. A file that exists but is blank yields an empty
            // string, which skips loading below and leaves only the BuildSteamRule entry.
            string json = TryReadExternalConfig() ?? TryReadEmbeddedConfig();
            if (!string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    // LoadFromJson throws on malformed JSON or mismatched value types, and that
                    // exception is what sends control into the fallback below.
                    rules.AddRange(LoadFromJson(json!));
                }
                catch
                {
                    // JSON 损坏/字段不匹配：回退到内置资源，绝不让扫描入口崩
                    if (!string.Equals(json, TryReadEmbeddedConfig(), StringComparison.Ordinal))
                    {
                        // This retry only happens when the failed text came from the external
                        // file; if the embedded text itself failed, it is not reparsed and rules
                        // stays empty.
                        var embedded = TryReadEmbeddedConfig();
                        if (!string.IsNullOrWhiteSpace(embedded))
                        {
                            try { rules.AddRange(LoadFromJson(embedded!)); }
                            catch { /* 极端场景：内置资源都坏了 → 仍然返回空 + Steam 规则 */ }
                        }
                    }
                }
            }

            // Added after the JSON rules on every path, so the returned list is never empty, even
            // when both sources are missing or broken.
            rules.Add(BuildSteamRule());
            return rules;
        }

        /// <summary>
        /// 单条规则 JSON 形状。仅 Windows 清理模块内部使用，外部不可见。
        /// </summary>
        private sealed class CleanRuleDto
        {
            [JsonPropertyName("id")] public string? Id { get; set; }
            [JsonPropertyName("group")] public string? Group { get; set; }
            [JsonPropertyName("name")] public string? Name { get; set; }
            [JsonPropertyName("description")] public string? Description { get; set; }
            [JsonPropertyName("safety")] public string? Safety { get; set; } // Safe | Suggested | Caution
            [JsonPropertyName("isRecycleBin")] public bool IsRecycleBin { get; set; }
            [JsonPropertyName("processNames")] public string[]? ProcessNames { get; set; }
            [JsonPropertyName("targets")] public List<CleanTargetDto>? Targets { get; set; }
        }

        private sealed class CleanTargetDto
        {
            [JsonPropertyName("pattern")] public string? Pattern { get; set; }
            [JsonPropertyName("fileGlobs")] public string[]? FileGlobs { get; set; }
            /// <summary>
            /// Nullable so that a missing key can be told apart from false; LoadFromJson then
            /// defaults it to recursive.
            /// </summary>
            [JsonPropertyName("recursive")] public bool? Recursive { get; set; }
            [JsonPropertyName("minAgeHours")] public int? MinAgeHours { get; set; }
            [JsonPropertyName("requireSiblingAny")] public string[]? RequireSiblingAny { get; set; }
            /// <summary>
            /// LoadFromJson reads this as at least 1, so 0 or negative values are raised to 1.
            /// </summary>
            [JsonPropertyName("requireSiblingParentDepth")] public int? RequireSiblingParentDepth { get; set; }
            [JsonPropertyName("excludeFileNames")] public string[]? ExcludeFileNames { get; set; }
        }

        /// <summary>
        /// 将 JSON 文本解析为 <see cref="CleanRule"/> 列表。
        /// </summary>
        internal static IReadOnlyList<CleanRule> LoadFromJson(string json)
        {
            // Expects a top-level JSON array; a literal null or an empty array gives no rules.
            var dtos = JsonSerializer.Deserialize<List<CleanRuleDto>>(json, JsonOptions);
            if (dtos == null || dtos.Count == 0)
            {
                return Array.Empty<CleanRule>();
            }

            var result = new List<CleanRule>(dtos.Count);
            foreach (var dto in dtos)
            {
                // Entries without an id or a name are skipped one by one instead of failing the
                // whole file.
                if (string.IsNullOrWhiteSpace(dto.Id) || string.IsNullOrWhiteSpace(dto.Name))
                {
                    continue;
                }

                // Parsed case-insensitively; a missing or unrecognised safety string falls back to
                // Safe.
                var safety = Enum.TryParse<CleanSafety>(dto.Safety, true, out var parsed)
                    ? parsed
                    : CleanSafety.Safe;

                // Recycle-bin rules carry no path targets, so any targets in their JSON are
                // ignored and never pass through the pattern check; their default group also
                // differs from ordinary rules.
                if (dto.IsRecycleBin)
                {
                    result.Add(new CleanRule(
                        Id: dto.Id.Trim(),
                        Group: dto.Group?.Trim() ?? "Windows 系统",
                        Name: dto.Name.Trim(),
                        Description: dto.Description?.Trim() ?? string.Empty,
                        Safety: safety,
                        Targets: Array.Empty<CleanTarget>(),
                        ProcessNames: dto.ProcessNames,
                        IsRecycleBin: true));
                    continue;
                }

                var targets = new List<CleanTarget>();
                if (dto.Targets != null)
                {
                    foreach (var t in dto.Targets)
                    {
                        // A null pattern still reaches IsSafeTargetPattern despite the
                        // null-forgiving operator and is rejected by its blank check, so the Trim
                        // below only runs on non-null text.
                        if (!IsSafeTargetPattern(t.Pattern!))
                        {
                            continue;
                        }

                        // Defaults and clamps: a missing recursive flag becomes true, a
                        // minAgeHours of -5 becomes 0, and a requireSiblingParentDepth of 0 or a
                        // missing one becomes 1.
                        targets.Add(new CleanTarget(
                            Pattern: t.Pattern!.Trim(),
                            FileGlobs: t.FileGlobs,
                            Recursive: t.Recursive ?? true,
                            MinAgeHours: Math.Max(0, t.MinAgeHours ?? 0),
                            RequireSiblingAny: t.RequireSiblingAny,
                            ExcludeFileNames: t.ExcludeFileNames,
                            RequireSiblingParentDepth: Math.Max(1, t.RequireSiblingParentDepth ?? 1)));
                    }
                }

                // A non-recycle rule whose targets were all missing or rejected is dropped
                // entirely instead of being kept with an empty target list.
                if (targets.Count == 0)
                {
                    continue;
                }

                result.Add(new CleanRule(
                    Id: dto.Id.Trim(),
                    Group: dto.Group?.Trim() ?? "应用缓存",
                    Name: dto.Name.Trim(),
                    Description: dto.Description?.Trim() ?? string.Empty,
                    Safety: safety,
                    Targets: targets,
                    ProcessNames: dto.ProcessNames));
            }

            return result;
        }

        /// <summary>
        /// 回归防护：判断 pattern 是否安全。JSON 是允许运维自定义的，所以这里兜底防止
        /// 有人误把 <code>%WINDIR%</code>/<code>C:\Windows</code> 等根目录加进来变成全盘扫描。
        /// </summary>
        internal static bool IsSafeTargetPattern(string pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern))
            {
                return false;
            }

            // 统一反斜杠
            string normalized = pattern.Trim().Replace('/', '\\').TrimEnd('\\');
            // Forward slashes become backslashes and trailing separators are removed, so
            // "C:/Windows/" becomes "C:\Windows" and "D:\" becomes "D:", which the next check
            // rejects. A pattern made only of slashes ends up empty here.
            if (normalized.Length == 0)
            {
                return false;
            }

            // Catches bare drive letters such as "C:", and also any one- or two-character text
            // that contains a colon.
            if (normalized.Length <= 2 && normalized.Contains(':'))
            {
                // 'C:' 这种就是盘符，太宽
                return false;
            }

            // 绝不允许单 '\\' / '*' / '*\\*' 这种根扫描
            if (normalized == "\\" || normalized == "*" || normalized == "*\\*")
            {
                return false;
            }

            // 完全一致匹配的危险 token
            if (DangerousExactTokens.Contains(normalized))
            {
                // Only the bare token is rejected; "%LOCALAPPDATA%\Temp" fails this exact match
                // and is allowed unless a later check catches it.
                return false;
            }

            // C:\Windows 之类的盘符前置路径：一旦是 X:\XXX 且 XXX 是系统顶层目录就当成根
            if (normalized.Length >= 3 && normalized[1] == ':' && normalized[2] == '\\')
            {
                // Applies to any drive letter, so "E:\Users" is rejected, but "C:\Users\x\AppData"
                // has a backslash in rest and passes this block.
                var rest = normalized[3..];
                // rest 形如 "Windows"、或 "Users"，这种是顶层目录级扫描——禁止
                if (!rest.Contains('\\'))
                {
                    if (rest.Equals("Windows", StringComparison.OrdinalIgnoreCase)
                        || rest.Equals("Users", StringComparison.OrdinalIgnoreCase)
                        || rest.Equals("Program Files", StringComparison.OrdinalIgnoreCase)
                        || rest.Equals("Program Files (x86)", StringComparison.OrdinalIgnoreCase)
                        || rest.Equals("ProgramData", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
            }

            // Example: "%windir%\winsxs\temp" starts with "%WINDIR%\WinSxS\" when case is ignored,
            // so it is rejected.
            foreach (var prefix in DangerousPrefixes)
            {
                if (normalized.Equals(prefix, StringComparison.OrdinalIgnoreCase)
                    || normalized.StartsWith(prefix + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            // Anything not caught above is accepted, including relative paths and tokens not in
            // the lists.
            return true;
        }

        /// <summary>尝试读取运维级外部覆盖文件（优先级最高，便于 IT 部署定制）。</summary>
        private static string? TryReadExternalConfig()
        {
            try
            {
                // Resolved against the application base directory rather than the current working
                // directory.
                var path = Path.Combine(
                    AppContext.BaseDirectory,
                    "config",
                    "clean_rules.json");
                if (File.Exists(path))
                {
                    return File.ReadAllText(path);
                }
            }
            catch
            {
                // 文件被锁/权限不足时跳过，不阻塞扫描
            }
            // Reached both when the file is absent and when reading it threw.
            return null;
        }

        /// <summary>
        /// Must equal the manifest name the build gives the embedded file. A mismatch makes
        /// GetManifestResourceStream return null, so without an external file only the
        /// BuildSteamRule rule is loaded.
        /// </summary>
        private const string EmbeddedResourceName = "SydaFen.Resources.clean_rules.json";

        private static string? TryReadEmbeddedConfig()
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                using var stream = asm.GetManifestResourceStream(EmbeddedResourceName);
                if (stream == null)
                {
                    return null;
                }
                // StreamReader honours a byte order mark and otherwise decodes the text as UTF-8.
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Steam 规则是动态发现的：始终包含 %LOCALAPPDATA%\Steam\htmlcache；
        /// 若注册表 HKCU\Software\Valve\Steam\SteamPath 能取到安全的安装目录，再追加其下的缓存与日志目录。
        /// 仅清理 Steam 浏览器与日志缓存（steamapps/shadercache 等会被 Steam 自动重建且体积巨大，
        /// 不在本规则范围内，避免误删触发游戏重新校验）。
        /// </summary>
        private static CleanRule BuildSteamRule()
        {
            // This first target uses an environment token, so it is present even when the registry
            // lookup below fails.
            var steamType = new List<CleanTarget>
            {
                new CleanTarget(
                    Pattern: @"%LOCALAPPDATA%\Steam\htmlcache",
                    FileGlobs: null,
                    Recursive: true,
                    MinAgeHours: 0)
            };

            try
            {
                // Reads only the current user's hive. OpenSubKey returns null for a missing key,
                // and the null-conditional turns that into no extra targets; on platforms without
                // a registry the exception is swallowed by the catch below.
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
                if (key?.GetValue("SteamPath") is string raw && !string.IsNullOrWhiteSpace(raw))
                {
                    // The install directory is checked before the subfolders are appended. For
                    // example, "c:/games/x/" becomes "c:\games\x", passes, and yields
                    // "c:\games\x\appcache\httpcache" and "c:\games\x\logs"; a value of "C:/"
                    // becomes "C:" and adds nothing.
                    var installDir = raw.Replace('/', '\\').TrimEnd('\\');
                    if (IsSafeTargetPattern(installDir))
                    {
                        steamType.Add(new CleanTarget(
                            Pattern: installDir + @"\appcache\httpcache",
                            FileGlobs: null,
                            Recursive: true,
                            MinAgeHours: 0));

                        steamType.Add(new CleanTarget(
                            Pattern: installDir + @"\logs",
                            FileGlobs: null,
                            Recursive: true,
                            MinAgeHours: 0));
                    }
                }
            }
            catch
            {
                // 注册表不可用时不阻塞其他规则
            }

            return new CleanRule(
                Id: "steam_cache",
                Group: "应用缓存",
                Name: "Steam 浏览器与日志缓存",
                Description: "Steam 商店内置浏览器缓存与客户端运行日志（不影响游戏本体）",
                Safety: CleanSafety.Safe,
                Targets: steamType,
                ProcessNames: new[] { "steam" });
        }
    }
}
