/*
 * Checks a remote JSON manifest for a newer version, downloads the installer it points to,
 * verifies it against the manifest's SHA256 and starts it. The manifest URL comes from an explicit
 * argument or from LoadConfig, which prefers an environment variable, then a per-user override
 * file that SaveUserOverrideUrl writes, then the file shipped beside the program. Every request
 * goes through SendWithDirectFallbackAsync, which tries the main client and then retries with a
 * proxy-bypassing client, remembering in a shared flag when a local proxy is down. Callers run
 * CheckForUpdateAsync, pass its manifest to DownloadAndVerifyAsync, then hand the returned path to
 * LaunchInstaller.
 */
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace SydaFen.Services;

/// <summary>
/// 在线检查更新、安全下载并打开官方安装包。
/// 安装/桌面快捷方式/开始菜单快捷方式由安装包负责，不在此重复实现。
/// </summary>
public sealed class AppUpdateService : IDisposable
{
    /// <summary>适合大陆网络的 GitHub 代理镜像（依次尝试）。</summary>
    private static readonly string[] GitHubMirrorPrefixes =
    [
        "https://gh-proxy.com/",
        "https://cdn.gh-proxy.com/",
        "https://ghfast.top/",
        "https://ghproxy.net/",
    ];

    /// <summary>
    /// Main client; it follows the system proxy settings, since only the direct client sets
    /// UseProxy to false.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Client that ignores any proxy; it is null when the caller supplies the main client but no
    /// direct one, and each fallback path checks for that.
    /// </summary>
    private readonly HttpClient _directHttp;
    /// <summary>
    /// True only when the main client was created here; Dispose uses it to leave a caller-supplied
    /// main client alone.
    /// </summary>
    private readonly bool _ownsClient;
    /// <summary>
    /// Set once a request fails through a loopback proxy; from then on SendWithDirectFallbackAsync
    /// skips the main client. Volatile because it is written and read from async continuations that
    /// may run on different threads.
    /// </summary>
    private volatile bool _preferDirect;

    public AppUpdateService(HttpClient? httpClient = null)
        : this(httpClient, null)
    {
    }

    /// <summary>
    /// When the main client is null, both clients are built here with an 8-second connect limit and
    /// a 2-minute pooled connection lifetime.
    /// </summary>
    internal AppUpdateService(HttpClient? httpClient, HttpClient? directHttpClient)
    {
        _ownsClient = httpClient == null;
        _http = httpClient ?? new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(8),
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        })
        {
            // 不设整体 HttpClient.Timeout（否则几百 MB 安装包必超时）
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };
        // A proxy-bypassing client is only created when the main one is also created here; a
        // caller that passes its own main client without a direct one gets no direct fallback.
        _directHttp = directHttpClient ?? (_ownsClient
            ? new HttpClient(new SocketsHttpHandler
            {
                UseProxy = false,
                ConnectTimeout = TimeSpan.FromSeconds(8),
                PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            })
            {
                // Per-request limits come from the linked tokens in SendWithDirectFallbackAsync,
                // so neither client has an overall timeout.
                Timeout = System.Threading.Timeout.InfiniteTimeSpan,
            }
            : null)!;
    }

    /// <summary>用户自定义更新源配置文件路径</summary>
    public static string UserOverridePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenriNor", "update.json");

    /// <summary>当前程序版本（主.次.修订）</summary>
    public static string CurrentVersion
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>保存用户自定义更新源。为空时清除用户覆盖，恢复内置配置。</summary>
    public static bool SaveUserOverrideUrl(string? httpsUrl, out string message)
    {
        // Null and whitespace-only input both count as empty and clear the override.
        var trimmed = (httpsUrl ?? string.Empty).Trim();
        var path = UserOverridePath;

        if (string.IsNullOrEmpty(trimmed))
        {
            try
            {
                if (File.Exists(path))
                {
                    // Deleting the override file makes LoadConfig fall back to the built-in
                    // config.
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                message = "清除自定义更新源失败：" + ex.Message;
                return false;
            }

            message = "已恢复默认内置更新源。";
            return true;
        }

        // Only absolute HTTPS URLs are stored; a plain http address or relative path is rejected
        // without touching the existing override file.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            message = "更新源地址必须为有效的 HTTPS 链接。";
            return false;
        }

        // 与内置地址相同则无需持久化覆盖
        var builtIn = LoadJsonConfig(Path.Combine(AppContext.BaseDirectory, "config", "update.json"));
        // The comparison uses the normalized AbsoluteUri and ignores case, so a host-only address
        // typed without a trailing slash still matches a built-in value that has one.
        if (builtIn is not null
            && string.Equals(builtIn.ManifestUrl.Trim(), uri.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
        {
            // A failure to delete here is ignored and still reported as success, unlike the
            // empty-input branch, which reports it.
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }

            message = "当前地址与默认内置更新源一致，已恢复默认配置。";
            return true;
        }

        try
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                // Creates the per-user folder under application data on first save;
                // CreateDirectory does nothing if it already exists.
                Directory.CreateDirectory(dir);
            }

            // Only the manifest URL and the channel "custom" are set; LoadConfig reads this file
            // before the built-in one.
            var cfg = new UpdateConfig
            {
                ManifestUrl = uri.AbsoluteUri,
                Channel = "custom",
            };
            var json = JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
            message = "已保存自定义更新源，可立即点击「检查版本更新」。";
            return true;
        }
        catch (Exception ex)
        {
            message = "保存更新源配置失败：" + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Resolves the update source in priority order: the FENRINOR_UPDATE_URL environment variable,
    /// then the user override file, then config/update.json beside the program; returns null when
    /// none yields a usable manifest URL.
    /// </summary>
    public static UpdateConfig? LoadConfig()
    {
        var envUrl = Environment.GetEnvironmentVariable("FENRINOR_UPDATE_URL");
        if (!string.IsNullOrWhiteSpace(envUrl))
        {
            // The environment value is not checked for HTTPS here; CheckCandidatesAsync rejects it
            // later if it is not.
            return new UpdateConfig { ManifestUrl = envUrl.Trim(), Channel = "beta" };
        }

        var overridePath = UserOverridePath;
        var configPath = Path.Combine(AppContext.BaseDirectory, "config", "update.json");
        // 优先用户覆盖配置，其次程序内置配置
        return LoadJsonConfig(overridePath)
               ?? LoadJsonConfig(configPath);
    }

    /// <summary>
    /// Returns null for a missing file, unreadable or malformed JSON, or a blank ManifestUrl, so a
    /// broken override file silently falls through to the built-in config.
    /// </summary>
    private static UpdateConfig? LoadJsonConfig(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var json = File.ReadAllText(path);
            var cfg = JsonSerializer.Deserialize<UpdateConfig>(json);
            return cfg is not null && !string.IsNullOrWhiteSpace(cfg.ManifestUrl) ? cfg : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// An explicit manifestUrl replaces the configured source and its fallbacks entirely; otherwise
    /// the configured URL comes first and FallbackUrls follow in their listed order.
    /// </summary>
    public Task<UpdateCheckResult> CheckForUpdateAsync(string? manifestUrl = null, CancellationToken ct = default)
    {
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(manifestUrl))
        {
            candidates.Add(manifestUrl.Trim());
        }
        else
        {
            var cfg = LoadConfig();
            if (cfg is not null)
            {
                if (!string.IsNullOrWhiteSpace(cfg.ManifestUrl))
                {
                    candidates.Add(cfg.ManifestUrl.Trim());
                }

                if (cfg.FallbackUrls is not null)
                {
                    foreach (var fb in cfg.FallbackUrls)
                    {
                        if (!string.IsNullOrWhiteSpace(fb))
                        {
                            candidates.Add(fb.Trim());
                        }
                    }
                }
            }
        }

        return CheckCandidatesAsync(candidates, ct);
    }

    /// <summary>
    /// Tries each candidate in order and returns on the first manifest that parses; that result
    /// counts as a successful check even when no newer version exists, and the second constructor
    /// argument tells the two apart.
    /// </summary>
    internal async Task<UpdateCheckResult> CheckCandidatesAsync(
        IEnumerable<string> rawCandidates,
        CancellationToken ct = default)
    {
        var current = CurrentVersion;
        var candidates = rawCandidates
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .Select(u => u.Trim())
            .ToList();

        // With no usable candidate the result is not successful, and its message only shows the
        // current version and notes that no online source is set.
        if (candidates.Count == 0)
        {
            return new UpdateCheckResult(
                false,
                false,
                current,
                null,
                "当前版本 v" + current + "（尚未配置在线更新源）");
        }

        string? httpFailure = null;
        string? notFoundOrigin = null;
        var lastError = "无法连接到更新服务器。";
        // Candidates differing only in letter case are tried once.
        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (notFoundOrigin is not null
                && candidate.Contains(notFoundOrigin, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps)
            {
                lastError = "更新源地址必须为有效的 HTTPS 地址。";
                continue;
            }

            try
            {
                // ResponseContentRead buffers the whole manifest before SendAsync completes, so
                // the 8-second limit covers the body as well as the headers.
                using var resp = await SendWithDirectFallbackAsync(
                    uri,
                    "FenriNor/" + current,
                    "application/json",
                    HttpCompletionOption.ResponseContentRead,
                    TimeSpan.FromSeconds(8),
                    ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    var code = (int)resp.StatusCode;
                    // Only the first 404 URL is remembered; later 404s still update the message
                    // but do not widen the skip rule.
                    if (code == 404 && notFoundOrigin == null)
                    {
                        notFoundOrigin = uri.AbsoluteUri;
                    }

                    var detail = code == 404
                        ? "检查更新失败（HTTP 404）：远端未发布版本清单（latest.json 不存在或仓库未公开）。"
                        : $"检查更新失败（HTTP {code}）";
                    // The first HTTP error is kept and, at the end, wins over any network, timeout
                    // or parse error, so a 404 from the main source is what the user sees.
                    httpFailure ??= detail;
                    lastError = detail;
                    LogDiag($"(update) check HTTP {code} from {uri.Host}{uri.AbsolutePath}");
                    continue;
                }

                // Strips a UTF-8 byte-order mark and leading whitespace so a manifest saved with a
                // BOM still deserializes.
                var json = (await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
                var manifest = JsonSerializer.Deserialize<UpdateManifest>(json);
                if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version))
                {
                    lastError = "更新清单格式无效。";
                    LogDiag("(update) invalid manifest JSON from " + uri.Host);
                    continue;
                }

                // A version that fails to parse on either side counts as not newer, so a malformed
                // remote version reports "already latest" rather than an update.
                var hasUpdate = IsNewerVersion(current, manifest.Version);
                var message = hasUpdate
                    ? $"发现新版本 v{manifest.Version}（当前 v{current}）"
                    : "当前已是最新版本 v" + current;
                return new UpdateCheckResult(true, hasUpdate, current, manifest, message);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation by the caller ends the whole check at once; the other
                // OperationCanceledException below comes from the per-request timeout and moves on
                // to the next candidate.
                return new UpdateCheckResult(false, false, current, null, "检查更新已取消。");
            }
            catch (OperationCanceledException)
            {
                lastError = "检查更新超时（更新服务器或镜像连接超时）。";
                LogDiag("(update) check timeout from " + uri.Host);
            }
            catch (Exception ex)
            {
                lastError = "检查更新出错：" + ex.Message;
                LogDiag($"(update) check error from {uri.Host}: {ex.GetType().Name} {ex.Message}");
            }
        }

        return new UpdateCheckResult(false, false, current, null, httpFailure ?? lastError);
    }

    /// <summary>
    /// Logging failures are swallowed so diagnostics never interrupt an update check or download.
    /// </summary>
    private static void LogDiag(string message)
    {
        try
        {
            App.Log(message);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Rejects the manifest before any network access unless it has an HTTPS download URL and a
    /// 64-character hash, then tries the URL and, for github.com URLs, its mirrors in turn; the
    /// file gets its final name only after its hash matches.
    /// </summary>
    public async Task<UpdateDownloadResult> DownloadAndVerifyAsync(
        UpdateManifest manifest,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.DownloadUrl))
        {
            return new UpdateDownloadResult(false, null, "缺少有效的安装包下载地址。");
        }

        if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps)
        {
            return new UpdateDownloadResult(false, null, "安装包下载地址必须为 HTTPS。");
        }

        // Only the length is checked here; a 64-character value that is not hex simply never
        // matches the computed hash.
        if (string.IsNullOrWhiteSpace(manifest.Sha256)
            || manifest.Sha256.Trim().Length != 64)
        {
            return new UpdateDownloadResult(false, null, "更新清单缺少合法的 SHA256 校验值，已拒绝下载安装。");
        }

        // All downloads share one temp folder and the file name depends only on the version, so
        // downloading the same version again replaces the earlier file at the final move.
        var tempRoot = Path.Combine(Path.GetTempPath(), "FenriNorUpdate");
        Directory.CreateDirectory(tempRoot);
        var fileName = "FenriNor-Setup-" + SanitizeFileSegment(manifest.Version) + ".exe";
        var destPath = Path.Combine(tempRoot, fileName);
        // Data is written to a ".part" file so an interrupted or unverified download never sits
        // under the final installer name.
        var tempPath = destPath + ".part";

        var candidates = BuildDownloadCandidates(uri.AbsoluteUri);
        var lastError = "下载安装包失败，请检查网络连接。";
        var userAgent = "FenriNor/" + CurrentVersion;
        foreach (var candidate in candidates)
        {
            if (!Uri.TryCreate(candidate, UriKind.Absolute, out var candidateUri))
            {
                continue;
            }

            // Progress restarts at zero for each candidate, and any partial file left from an
            // earlier attempt or run is removed first.
            progress?.Report(0);
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }

                // ResponseHeadersRead returns once headers arrive, so the 12-second limit applies
                // to getting the headers; the read loop below passes only the caller's token.
                using var resp = await SendWithDirectFallbackAsync(
                    candidateUri,
                    userAgent,
                    null,
                    HttpCompletionOption.ResponseHeadersRead,
                    TimeSpan.FromSeconds(12),
                    ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    var code = (int)resp.StatusCode;
                    lastError = $"下载安装包失败（HTTP {code}）";
                    LogDiag($"(update) download HTTP {code} from {candidateUri.Host}");
                    continue;
                }

                // Without a Content-Length, total stays -1 and only the initial 0 is reported,
                // with no fractional progress.
                var total = resp.Content.Headers.ContentLength ?? -1L;
                await using (var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                await using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    var readTotal = 0L;
                    int n;
                    while ((n = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                    {
                        await fs.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                        readTotal += n;
                        if (total > 0)
                        {
                            // Example: 40 MB read of a 160 MB body reports 0.25; the clamp keeps
                            // the value within 0..1 if more bytes arrive than the header
                            // announced.
                            progress?.Report(Math.Clamp(readTotal / (double)total, 0, 1));
                        }
                    }
                }

                // The hash is computed after both streams are closed, so it reads the complete
                // file from disk.
                var sha = await ComputeSha256Async(tempPath, ct).ConfigureAwait(false);
                // The computed hex is lowercase and the comparison ignores case, so an uppercase
                // hash in the manifest matches too.
                if (!sha.Equals(manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    TryDeleteFile(tempPath);
                    lastError = "安装包 SHA256 校验未通过，文件可能损坏或被篡改，已中止安装。";
                    LogDiag("(update) sha256 mismatch from " + candidateUri.Host);
                    // A mismatch is treated like a failed source and the next mirror is tried.
                    continue;
                }

                // Overwrites an installer of the same version left from an earlier run.
                File.Move(tempPath, destPath, overwrite: true);
                return new UpdateDownloadResult(
                    true,
                    destPath,
                    "安装包校验通过，准备启动升级。");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The partial file is deleted on every failure path, so the next candidate starts
                // from nothing.
                TryDeleteFile(tempPath);
                return new UpdateDownloadResult(false, null, "下载已取消。");
            }
            catch (OperationCanceledException)
            {
                TryDeleteFile(tempPath);
                lastError = "下载安装包连接超时。";
                LogDiag("(update) download timeout from " + candidateUri.Host);
            }
            catch (Exception ex)
            {
                TryDeleteFile(tempPath);
                lastError = "下载安装包出错：" + ex.Message;
                LogDiag($"(update) download error from {candidateUri.Host}: {ex.GetType().Name} {ex.Message}");
            }
        }

        return new UpdateDownloadResult(false, null, lastError);
    }

    /// <summary>
    /// Best-effort deletion; an error such as a locked file is ignored.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// 优先走支持直连优化的主连接；失败后自动用绕过系统代理的直连连接重试（适合 127.0.0.1 代理未启动等场景）。
    /// </summary>
    private async Task<HttpResponseMessage> SendWithDirectFallbackAsync(
        Uri uri,
        string userAgent,
        string? accept,
        HttpCompletionOption completionOption,
        TimeSpan headerTimeout,
        CancellationToken ct)
    {
        // Once a loopback proxy failure has been seen, every later request goes straight to the
        // direct client without trying the main one first.
        if (_preferDirect && _directHttp is not null)
        {
            using var directReq = BuildRequest(uri, userAgent, accept);
            // The header timeout is linked to the caller's token, so either one cancels the
            // request.
            using var directCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            directCts.CancelAfter(headerTimeout);
            return await _directHttp
                .SendAsync(directReq, completionOption, directCts.Token)
                .ConfigureAwait(false);
        }

        try
        {
            using var req = BuildRequest(uri, userAgent, accept);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(headerTimeout);
            return await _http
                .SendAsync(req, completionOption, cts.Token)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested
            && _directHttp is not null
            && (ex is HttpRequestException or OperationCanceledException))
        {
            // The fallback runs only when the caller has not cancelled and a direct client exists,
            // and a timeout counts as a failure too. Only a loopback proxy error makes the switch
            // permanent; any other failure retries direct for this request alone.
            if (IsLoopbackProxyError(ex))
            {
                _preferDirect = true;
                LogDiag("(update) detected unavailable local system proxy, switching to direct mode for " + uri.Host);
            }
            else
            {
                LogDiag("(update) primary send failed (" + ex.GetType().Name + "), retrying direct mode for " + uri.Host);
            }

            // A fresh request message is built because HttpClient refuses to send the same
            // HttpRequestMessage twice.
            using var directReq = BuildRequest(uri, userAgent, accept);
            using var directCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            directCts.CancelAfter(headerTimeout);
            return await _directHttp
                .SendAsync(directReq, completionOption, directCts.Token)
                .ConfigureAwait(false);
        }
    }

    private static bool IsLoopbackProxyError(Exception ex)
    {
        var text = ex.ToString();
        return text.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || text.Contains("localhost", StringComparison.OrdinalIgnoreCase)
            || text.Contains("[::1]", StringComparison.OrdinalIgnoreCase);
    }

    private static IReadOnlyList<string> BuildDownloadCandidates(string primaryUrl)
    {
        var list = new List<string> { primaryUrl };
        if (primaryUrl.StartsWith("https://github.com/", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var mirror in GitHubMirrorPrefixes)
            {
                list.Add(mirror + primaryUrl);
            }
        }

        return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Returns true as soon as the process is started and does not wait for it; UseShellExecute
    /// starts the file through the operating system shell.
    /// </summary>
    public static bool LaunchInstaller(string installerPath)
    {
        if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
        {
            return false;
        }

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installerPath)
        {
            UseShellExecute = true,
        });
        return true;
    }

    public static bool IsNewerVersion(string currentVersion, string remoteVersion)
    {
        if (!TryParseSemVer(currentVersion, out var current)
            || !TryParseSemVer(remoteVersion, out var remote))
        {
            return false;
        }

        return remote > current;
    }

    private static bool TryParseSemVer(string raw, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        var trimmed = raw.Trim().TrimStart('v', 'V');
        var dash = trimmed.IndexOf('-');
        if (dash >= 0)
        {
            trimmed = trimmed[..dash];
        }

        if (!Version.TryParse(trimmed, out var parsed))
        {
            return false;
        }

        version = new Version(
            Math.Max(0, parsed.Major),
            Math.Max(0, parsed.Minor),
            Math.Max(0, parsed.Build),
            Math.Max(0, parsed.Revision));
        return true;
    }

    private static async Task<string> ComputeSha256Async(string filePath, CancellationToken ct)
    {
        await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var hash = await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with '_', e.g. "1.0/2" becomes
    /// "1.0_2".
    /// </summary>
    private static string SanitizeFileSegment(string input)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(input.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    /// <summary>
    /// Only clients created by this instance are disposed; a caller-supplied main client is left to
    /// the caller.
    /// </summary>
    public void Dispose()
    {
        if (_ownsClient)
        {
            _http.Dispose();
            _directHttp?.Dispose();
        }
    }

    /// <summary>
    /// TryAddWithoutValidation keeps the User-Agent exactly as given even if it is not a standard
    /// product token; the Accept header is added only for manifest requests, since downloads pass
    /// null.
    /// </summary>
    private static HttpRequestMessage BuildRequest(Uri uri, string userAgent, string? accept)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, uri);
        req.Headers.TryAddWithoutValidation("User-Agent", userAgent);
        if (!string.IsNullOrEmpty(accept))
        {
            req.Headers.TryAddWithoutValidation("Accept", accept);
        }

        return req;
    }
}
