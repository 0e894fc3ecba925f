/*
 * Checks for, downloads and verifies application updates. The update source comes from a per-user
 * override file or a bundled config. Manifest URLs are tried in order until one yields a version,
 * which is compared with the running assembly version. The manifest's installer URL is then
 * expanded into mirror candidates, speed-ranked and downloaded. A download either streams on one
 * connection or fetches parallel byte ranges, then must match the manifest SHA-256 before the path
 * is returned for LaunchInstaller. The instance-wide _preferDirect flag is shared by every request
 * path: once a loopback proxy failure is seen, all later requests bypass the proxy.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SydaFen.Services;

/// <summary>
/// MomiDesk 在线更新核心服务：读取 update.json，比对 latest.json 版本号，下载并校验安装包。
/// </summary>
public sealed class AppUpdateService : IDisposable
{
    /// <summary>
    /// Prefixes placed in front of a full github.com URL to form proxied mirror URLs.
    /// BuildDownloadCandidates adds one variant per prefix right after the original, so one GitHub
    /// link becomes six candidates.
    /// </summary>
    private static readonly string[] GitHubMirrorPrefixes =
    {
        "https://gh-proxy.com/",
        "https://cdn.gh-proxy.org/",
        "https://hk.gh-proxy.org/",
        "https://gh-proxy.org/",
        "https://ghfast.top/"
    };

    /// <summary>
    /// Primary client that follows the system proxy settings. Every timeout is applied per call
    /// through linked cancellation sources, which is why the client's own Timeout is infinite.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Proxy-free client used for direct retries. It stays null when a caller injects the primary
    /// client without a direct one, and then no direct retry or direct mode can happen.
    /// </summary>
    private readonly HttpClient? _directHttp;
    /// <summary>
    /// True only when the primary client was created here; it gates mirror speed ranking in
    /// DownloadAndVerifyAsync and disposal in Dispose.
    /// </summary>
    private readonly bool _ownsClient;

    // Once a local system proxy (auto-detected 127.0.0.1 proxy from WinHTTP/IE) is found to be
    // unavailable (e.g. stale proxy settings left by another installer), force direct connections.
    private volatile bool _preferDirect;

    public AppUpdateService(HttpClient? httpClient = null) : this(httpClient, null)
    {
    }

    /// <summary>测试注入：允许同时提供自定义接口客户端与直连客户端。</summary>
    internal AppUpdateService(HttpClient? httpClient, HttpClient? directHttpClient)
    {
        // Ownership is decided only by the primary client argument, so an injected direct client
        // is still disposed when the primary was created here.
        _ownsClient = httpClient is null;
        _http = httpClient ?? new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(8),
            PooledConnectionLifetime = TimeSpan.FromMinutes(2)
        })
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };
        // The direct client is built here only when the primary one was also built here.
        _directHttp = directHttpClient ?? (_ownsClient ? new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(8),
            PooledConnectionLifetime = TimeSpan.FromMinutes(2)
        })
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        } : null);
    }

    /// <summary>
    /// Per-user override file in the roaming application data folder; LoadConfig gives it priority
    /// only when its manifest host passes IsTrustedUpdateUrl.
    /// </summary>
    public static string UserOverridePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MomiDesk", "update.json");

    public static string CurrentVersion
    {
        get
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }

    /// <summary>保存或清除自定义更新源（仅 HTTPS）。成功时写入用户配置目录。</summary>
    public static bool SaveUserOverrideUrl(string? httpsUrl, out string message)
    {
        // Null and whitespace-only input both become empty, which means "clear the override".
        string url = (httpsUrl ?? string.Empty).Trim();
        string overridePath = UserOverridePath;

        if (string.IsNullOrEmpty(url))
        {
            // 清除自定义源，恢复打包的 update.json
            try
            {
                // Removing the override file makes LoadConfig fall back to the bundled config; a
                // missing file counts as success.
                if (File.Exists(overridePath))
                {
                    File.Delete(overridePath);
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

        // Only absolute HTTPS URLs pass; the host is not checked here, so a saved URL whose host
        // IsTrustedUpdateUrl rejects is written but later ignored by LoadConfig.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            message = "更新源地址必须为有效的 HTTPS 链接。";
            return false;
        }

        string builtInPath = Path.Combine(AppContext.BaseDirectory, "config", "update.json");
        UpdateConfig? builtIn = LoadJsonConfig(builtInPath);
        // The input is compared in its normalized AbsoluteUri form, so a typed URL that normalizes
        // to the bundled manifest URL removes the override rather than storing a copy. A failed
        // delete is ignored here and still reported as success.
        if (builtIn != null && string.Equals(builtIn.ManifestUrl.Trim(), uri.AbsoluteUri,
                StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                if (File.Exists(overridePath))
                {
                    File.Delete(overridePath);
                }
            }
            catch { }

            message = "当前地址与默认内置更新源一致，已恢复默认配置。";
            return true;
        }

        try
        {
            // The per-user folder may not exist before the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(overridePath)!);
            // Only the manifest URL and a channel label are written; no fallback URLs are set by
            // this method.
            var declared = new UpdateConfig
            {
                ManifestUrl = uri.AbsoluteUri,
                Channel = "custom"
            };
            File.WriteAllText(overridePath, JsonSerializer.Serialize(declared, new JsonSerializerOptions { WriteIndented = true }));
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
    /// The override is tried first and the bundled file second. Each source yields null when
    /// missing, unreadable or lacking a manifest URL, so a null result means no source is
    /// configured. Only the override goes through the host check.
    /// </summary>
    public static UpdateConfig? LoadConfig()
    {
        string builtInPath = Path.Combine(AppContext.BaseDirectory, "config", "update.json");
        UpdateConfig? declared = LoadJsonConfig(UserOverridePath);
        if (declared != null && IsTrustedUpdateUrl(declared.ManifestUrl))
        {
            return declared;
        }

        return LoadJsonConfig(builtInPath);
    }

    /// <summary>
    /// Allow-list of a fixed update host, exactly github.com, or any subdomain of
    /// githubusercontent.com. The leading dot in the suffix means the bare domain
    /// githubusercontent.com itself does not match.
    /// </summary>
    private static bool IsTrustedUpdateUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? uri))
        {
            return false;
        }

        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        return string.Equals(uri.Host, "app-updates.example", StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Host, "github.com", StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith(".githubusercontent.com", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Read and parse errors are swallowed and treated like a missing file, so a corrupt override
    /// silently falls back.
    /// </summary>
    private static UpdateConfig? LoadJsonConfig(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var config = JsonSerializer.Deserialize<UpdateConfig>(File.ReadAllText(path));
            if (config != null && !string.IsNullOrWhiteSpace(config.ManifestUrl))
            {
                return config;
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>检查服务器上的 latest.json 是否有新版本。</summary>
    public Task<UpdateCheckResult> CheckForUpdateAsync(string? manifestUrl = null, CancellationToken ct = default)
    {
        var candidates = new List<string>();
        // An explicit URL replaces the config entirely; config fallback URLs are not added in that
        // case.
        if (!string.IsNullOrWhiteSpace(manifestUrl))
        {
            candidates.Add(manifestUrl.Trim());
        }
        else
        {
            var config = LoadConfig();
            if (config is not null)
            {
                if (!string.IsNullOrWhiteSpace(config.ManifestUrl))
                {
                    candidates.Add(config.ManifestUrl.Trim());
                }

                if (config.FallbackUrls is not null)
                {
                    foreach (string fallback in config.FallbackUrls)
                    {
                        if (!string.IsNullOrWhiteSpace(fallback))
                        {
                            candidates.Add(fallback.Trim());
                        }
                    }
                }
            }
        }

        // This method is not async itself, so the config file is read synchronously on the
        // caller's thread before any network work starts.
        return CheckCandidatesAsync(candidates, ct);
    }

    /// <summary>
    /// Tries candidates in order and returns on the first manifest that parses and carries a
    /// version. When every candidate fails, the result carries one failure message chosen by the
    /// rules below.
    /// </summary>
    internal async Task<UpdateCheckResult> CheckCandidatesAsync(IEnumerable<string> rawCandidates, CancellationToken ct = default)
    {
        string current = CurrentVersion;
        // Filtering and trimming are repeated because this entry point can be called directly with
        // raw lists.
        var candidates = rawCandidates.Where(u => !string.IsNullOrWhiteSpace(u)).Select(u => u.Trim()).ToList();

        if (candidates.Count == 0)
        {
            return new UpdateCheckResult(
                false,
                false,
                current,
                null,
                $"当前版本 v{current}（尚未配置在线更新源）");
        }

        // httpFailure keeps the first HTTP error and wins over later connection or format errors
        // in the final message; failure always holds the most recent problem.
        string? httpFailure = null;
        string? notFoundOrigin = null;
        string failure = "无法连接到更新服务器。";

        // Case-insensitive duplicates are dropped, and the first occurrence keeps its position.
        foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (notFoundOrigin is not null && candidate.Contains(notFoundOrigin, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // An invalid or non-HTTPS entry only overwrites the latest failure message; it does
            // not stop the loop.
            if (!Uri.TryCreate(candidate, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                failure = "更新源地址必须为有效的 HTTPS 地址。";
                continue;
            }

            try
            {
                using HttpResponseMessage resp = await SendWithDirectFallbackAsync(
                    uri,
                    userAgent: $"MomiDesk/{current}",
                    accept: "application/json",
                    completionOption: HttpCompletionOption.ResponseContentRead,
                    headerTimeout: TimeSpan.FromSeconds(8),
                    ct: ct).ConfigureAwait(false);
                // Error statuses do not throw; each is recorded and the next candidate is tried.
                if (!resp.IsSuccessStatusCode)
                {
                    int status = (int)resp.StatusCode;
                    if (status == (int)HttpStatusCode.NotFound && notFoundOrigin is null)
                    {
                        notFoundOrigin = uri.AbsoluteUri;
                    }

                    string reason = status == (int)HttpStatusCode.NotFound
                        ? "检查更新失败（HTTP 404）：远端未发布版本清单（latest.json 不存在或仓库未公开）。"
                        : $"检查更新失败（HTTP {status}）";
                    httpFailure ??= reason;
                    failure = reason;
                    LogDiag($"(update) check HTTP {status} from {uri.Host}{uri.AbsolutePath}");
                    continue;
                }

                // Leading byte-order marks and whitespace are stripped so deserialization starts
                // at the JSON value.
                string json = (await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
                var manifest = JsonSerializer.Deserialize<UpdateManifest>(json);
                if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version))
                {
                    failure = "更新清单格式无效。";
                    LogDiag($"(update) invalid manifest JSON from {uri.Host}");
                    continue;
                }

                bool hasUpdate = IsNewerVersion(current, manifest.Version!);
                string message = hasUpdate
                    ? $"发现新版本 v{manifest.Version}（当前 v{current}）"
                    : $"当前已是最新版本 v{current}";
                return new UpdateCheckResult(true, hasUpdate, current, manifest, message);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return new UpdateCheckResult(false, false, current, null, "检查更新已取消。");
            }
            catch (OperationCanceledException)
            {
                failure = "检查更新超时（更新服务器或镜像连接超时）。";
                LogDiag($"(update) check timeout from {uri.Host}");
            }
            catch (Exception ex)
            {
                failure = "检查更新出错：" + ex.Message;
                LogDiag($"(update) check error from {uri.Host}: {ex.GetType().Name} {ex.Message}");
            }
        }

        return new UpdateCheckResult(false, false, current, null, httpFailure ?? failure);
    }

    /// <summary>
    /// Logging failures are swallowed so diagnostics can never break an update flow.
    /// </summary>
    private static void LogDiag(string message)
    {
        try
        {
            App.Log(message);
        }
        catch { }
    }

    /// <summary>下载安装包并校验 SHA256。</summary>
    public async Task<UpdateDownloadResult> DownloadAndVerifyAsync(
        UpdateManifest manifest,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.DownloadUrl))
        {
            return new UpdateDownloadResult(false, null, "缺少有效的安装包下载地址。");
        }

        if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttps)
        {
            return new UpdateDownloadResult(false, null, "安装包下载地址必须为 HTTPS。");
        }

        // 64 characters is the hex length of a 32-byte SHA-256 digest; only the length is checked
        // here, and the content is compared after download.
        if (string.IsNullOrWhiteSpace(manifest.Sha256) || manifest.Sha256!.Trim().Length != 64)
        {
            return new UpdateDownloadResult(false, null, "更新清单缺少合法的 SHA256 校验值，已拒绝下载安装。");
        }

        // The installer is written as a ".part" file in a fixed temp folder and renamed to its
        // final name only after the hash matches, so a file at destPath has passed verification.
        string cacheDir = Path.Combine(Path.GetTempPath(), "MomiDeskUpdate");
        Directory.CreateDirectory(cacheDir);
        string fileName = "MomiDesk-Setup-" + SanitizeFileSegment(manifest.Version) + ".exe";
        string destPath = Path.Combine(cacheDir, fileName);
        string tempPath = destPath + ".part";

        var downloadCandidates = BuildDownloadCandidates(manifest);
        // Ranking runs only for internally created clients with more than one candidate; it spends
        // up to about four seconds on probes.
        if (_ownsClient && downloadCandidates.Count > 1)
        {
            downloadCandidates = await RankFastestCandidatesAsync(downloadCandidates, $"MomiDesk/{CurrentVersion}", ct).ConfigureAwait(false);
        }
        string lastFailure = "下载安装包失败，请检查网络连接。";

        for (int idx = 0; idx < downloadCandidates.Count; idx++)
        {
            string candidate = downloadCandidates[idx];
            // The slow-download check below abandons a mirror only when another candidate is left,
            // so the last candidate is never cut off for speed.
            bool hasMoreCandidates = idx + 1 < downloadCandidates.Count;
            if (!Uri.TryCreate(candidate, UriKind.Absolute, out Uri? candidateUri))
            {
                continue;
            }

            // Progress restarts at zero for every candidate attempt.
            progress?.Report(0);
            try
            {
                // A partial file from an earlier candidate or run is removed before writing.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }

                // Only the headers are awaited here, so the 10-second timeout does not cover the
                // body transfer.
                HttpResponseMessage resp = await SendWithDirectFallbackAsync(
                    candidateUri,
                    userAgent: $"MomiDesk/{CurrentVersion}",
                    accept: null,
                    completionOption: HttpCompletionOption.ResponseHeadersRead,
                    headerTimeout: TimeSpan.FromSeconds(10),
                    ct: ct).ConfigureAwait(false);
                using (resp)
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        lastFailure = $"下载安装包失败（HTTP {(int)resp.StatusCode}）";
                        LogDiag($"(update) download HTTP {(int)resp.StatusCode} from {candidateUri.Host}");
                        continue;
                    }

                    // Some mirrors answer with an HTML page and a success status; such a response
                    // is treated as a failed candidate.
                    string? contentType = resp.Content.Headers.ContentType?.MediaType;
                    if (!string.IsNullOrEmpty(contentType)
                        && contentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
                    {
                        lastFailure = $"下载源 {candidateUri.Host} 返回了网页而非安装包，正在切换备用节点。";
                        LogDiag($"(update) download returned text/html from {candidateUri.Host}");
                        continue;
                    }

                    // A value of -1 means no Content-Length; it disables the chunked path and
                    // percentage progress.
                    long total = resp.Content.Headers.ContentLength ?? -1;
                    // A server is treated as range-capable when it already answered 206 or
                    // advertises "Accept-Ranges: bytes".
                    bool supportsRange = resp.StatusCode == HttpStatusCode.PartialContent
                        || resp.Headers.AcceptRanges.Any(r => string.Equals(r, "bytes", StringComparison.OrdinalIgnoreCase));
                    bool downloaded = false;

                    // The chunked path is taken only for files of at least 2,097,152 bytes (2
                    // MiB). For example, a 5 MiB file is split into three ranges by
                    // TryDownloadChunkedAsync.
                    if (supportsRange && total >= 2097152) // 2MB threshold
                    {
                        // Dispose head response before chunked download
                        resp.Dispose();
                        downloaded = await TryDownloadChunkedAsync(candidateUri, tempPath, total, $"MomiDesk/{CurrentVersion}", progress, ct).ConfigureAwait(false);
                    }

                    if (!downloaded)
                    {
                        // Fallback to single connection after failure or if range unsupported
                        HttpResponseMessage streamResp;
                        // After a chunked attempt the first response is already disposed, so a
                        // fresh request is sent. Otherwise the still-open first response is
                        // streamed directly.
                        if (supportsRange && total >= 2097152)
                        {
                            streamResp = await SendWithDirectFallbackAsync(
                                candidateUri,
                                userAgent: $"MomiDesk/{CurrentVersion}",
                                accept: null,
                                completionOption: HttpCompletionOption.ResponseHeadersRead,
                                headerTimeout: TimeSpan.FromSeconds(10),
                                ct: ct).ConfigureAwait(false);
                        }
                        else
                        {
                            streamResp = resp;
                        }

                        using (streamResp)
                        {
                            if (!streamResp.IsSuccessStatusCode)
                            {
                                lastFailure = $"下载安装包失败（HTTP {(int)streamResp.StatusCode}）";
                                LogDiag($"(update) fallback single-stream HTTP {(int)streamResp.StatusCode} from {candidateUri.Host}");
                                continue;
                            }

                            var fallbackStopWatch = Stopwatch.StartNew();
                            // If the new response lacks a length, the length from the first
                            // response is used for progress.
                            long streamTotal = streamResp.Content.Headers.ContentLength ?? total;
                            await using Stream src = await streamResp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                            await using FileStream fs = new(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024, FileOptions.Asynchronous);
                            byte[] buffer = new byte[256 * 1024];
                            long readTotal = 0;
                            int read;
                            while (true)
                            {
                                // Each read gets its own 15-second limit linked to the caller's
                                // token. Expiry surfaces as an OperationCanceledException not
                                // caused by ct, which is handled below as a timeout.
                                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                                readCts.CancelAfter(TimeSpan.FromSeconds(15));
                                read = await src.ReadAsync(buffer, readCts.Token).ConfigureAwait(false);
                                if (read <= 0)
                                {
                                    break;
                                }

                                await fs.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                                readTotal += read;
                                if (streamTotal > 0)
                                {
                                    progress?.Report(Math.Clamp((double)readTotal / streamTotal, 0.0, 1.0));
                                }

                                // Slow-mirror check: after 6 seconds, while under a quarter of the
                                // file is read or the size is unknown, an average below 153,600
                                // bytes/s aborts this candidate. For example, 600 KiB after 6 s is
                                // 100 KiB/s, so the next mirror is tried.
                                if (hasMoreCandidates && fallbackStopWatch.Elapsed.TotalSeconds >= 6
                                    && (streamTotal <= 0 || readTotal < streamTotal * 0.25))
                                {
                                    double fallbackSpeed = readTotal / fallbackStopWatch.Elapsed.TotalSeconds;
                                    if (fallbackSpeed < 150 * 1024)
                                    {
                                        LogDiag($"(update) slow download ({fallbackSpeed / 1024.0:0.0} KB/s) from {candidateUri.Host}, switching mirror");
                                        throw new TimeoutException("下载速度过慢，正在切换更快的镜像节点。");
                                    }
                                }
                            }
                        }
                    }

                    // The whole temp file is hashed, whichever download path produced it.
                    string actual = await ComputeSha256Async(tempPath, ct).ConfigureAwait(false);
                    if (!actual.Equals(manifest.Sha256!.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(tempPath); } catch { }
                        lastFailure = "安装包 SHA256 校验未通过，文件可能损坏或被篡改，已中止安装。";
                        LogDiag($"(update) sha256 mismatch from {candidateUri.Host}");
                        continue;
                    }

                    // overwrite replaces an earlier verified installer for the same version.
                    File.Move(tempPath, destPath, overwrite: true);
                    return new UpdateDownloadResult(true, destPath, "安装包校验通过，准备启动升级。");
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                try { File.Delete(tempPath); } catch { }
                return new UpdateDownloadResult(false, null, "下载已取消。");
            }
            catch (OperationCanceledException)
            {
                try { File.Delete(tempPath); } catch { }
                lastFailure = "下载安装包连接超时。";
                LogDiag($"(update) download timeout from {candidateUri.Host}");
            }
            catch (TimeoutException tex)
            {
                try { File.Delete(tempPath); } catch { }
                lastFailure = tex.Message;
            }
            catch (Exception ex)
            {
                try { File.Delete(tempPath); } catch { }
                lastFailure = "下载安装包出错：" + ex.Message;
                LogDiag($"(update) download error from {candidateUri.Host}: {ex.GetType().Name} {ex.Message}");
            }
        }

        return new UpdateDownloadResult(false, null, lastFailure);
    }

    /// <summary>对前 4 个节点发起 64KB 范围请求测速，按速度排到最前面，测速失败的节点排在其后。</summary>
    private async Task<IReadOnlyList<string>> RankFastestCandidatesAsync(IReadOnlyList<string> candidates, string userAgent, CancellationToken ct)
    {
        int sampleCount = Math.Min(4, candidates.Count);
        var sample = candidates.Take(sampleCount).ToList();
        var rest = candidates.Skip(sampleCount).ToList();

        // All probes run in parallel. Each one requests bytes 0-65535 and must read the whole body
        // within 4 seconds; its speed is bytes divided by elapsed time. Errors, HTML replies and
        // error statuses score -1.
        var results = await Task.WhenAll(sample.Select(async (url, index) =>
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            {
                return (url, index, speed: -1.0);
            }

            var sw = Stopwatch.StartNew();
            try
            {
                using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                probeCts.CancelAfter(TimeSpan.FromSeconds(4));
                using var req = new HttpRequestMessage(HttpMethod.Get, uri);
                req.Headers.TryAddWithoutValidation("User-Agent", userAgent);
                req.Headers.Range = new RangeHeaderValue(0, 65535);
                // Probes honour direct mode but have no direct retry; a proxy failure just scores
                // the candidate -1.
                using var resp = await (_preferDirect && _directHttp is not null ? _directHttp : _http)
                    .SendAsync(req, HttpCompletionOption.ResponseContentRead, probeCts.Token).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    return (url, index, speed: -1.0);
                }

                string? mediaType = resp.Content.Headers.ContentType?.MediaType;
                if (!string.IsNullOrEmpty(mediaType) && mediaType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
                {
                    return (url, index, speed: -1.0);
                }

                byte[] buf = await resp.Content.ReadAsByteArrayAsync(probeCts.Token).ConfigureAwait(false);
                sw.Stop();
                // The 0.01-second floor avoids division by zero. For example, 65,536 bytes read in
                // 0.5 s scores 131,072 bytes/s.
                double speed = buf.Length / Math.Max(0.01, sw.Elapsed.TotalSeconds);
                return (url, index, speed);
            }
            catch
            {
                return (url, index, speed: -1.0);
            }
        })).ConfigureAwait(false);

        // Successful probes come first, fastest first, and ties keep their original order. For
        // example, speeds [-1, 300k, 300k, 50k] give the order 1, 2, 3, 0, followed by the
        // unprobed rest.
        return results
            .OrderByDescending(r => r.speed >= 0)
            .ThenByDescending(r => r.speed)
            .ThenBy(r => r.index)
            .Select(r => r.url)
            .Concat(rest)
            .ToList();
    }

    /// <summary>
    /// Splits the file into 2 MiB ranges that four workers take from a shared queue and write at
    /// their offsets into a preallocated file. It returns false after any unrecoverable failure so
    /// the caller falls back to a single stream; only the caller's cancellation is rethrown.
    /// </summary>
    private async Task<bool> TryDownloadChunkedAsync(Uri uri, string tempPath, long totalSize, string userAgent, IProgress<double>? progress, CancellationToken ct)
    {
        var queue = new ConcurrentQueue<(long Start, long End)>();
        const long ChunkSize = 2 * 1024 * 1024;
        for (long start = 0; start < totalSize; start += ChunkSize)
        {
            // The last range is clamped to the final byte; e.g. 5,242,880 bytes gives (0,2097151),
            // (2097152,4194303), (4194304,5242879).
            long end = Math.Min(totalSize - 1, start + ChunkSize - 1);
            queue.Enqueue((start, end));
        }

        long totalDownloaded = 0;
        using var chunkCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            await using FileStream fs = new(tempPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 256 * 1024, FileOptions.Asynchronous);
            // Preallocating the file lets workers write out of order at absolute offsets into a
            // file that already has its final size.
            fs.SetLength(totalSize);

            // Each of the four workers owns its buffer and keeps dequeuing until the queue is
            // empty.
            var workers = Enumerable.Range(0, 4).Select(_ => Task.Run(async () =>
            {
                byte[] buffer = new byte[128 * 1024];
                while (queue.TryDequeue(out var range))
                {
                    bool done = false;
                    // Each range gets at most two attempts. A first failure is caught by the
                    // filter below; a second one propagates out of the worker.
                    for (int attempt = 0; attempt < 2 && !done; attempt++)
                    {
                        // The write position is reset on each attempt, so a retry rewrites the
                        // range from its start.
                        long writePos = range.Start;
                        try
                        {
                            using var req = new HttpRequestMessage(HttpMethod.Get, uri);
                            req.Headers.TryAddWithoutValidation("User-Agent", userAgent);
                            req.Headers.Range = new RangeHeaderValue(range.Start, range.End);

                            var client = _preferDirect && _directHttp is not null ? _directHttp : _http;
                            using var headerCts = CancellationTokenSource.CreateLinkedTokenSource(chunkCts.Token);
                            headerCts.CancelAfter(TimeSpan.FromSeconds(10));
                            using var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, headerCts.Token).ConfigureAwait(false);
                            // Any status other than 206 means the range was not honoured, so the
                            // attempt fails rather than writing a full body into one range slot.
                            if (resp.StatusCode != HttpStatusCode.PartialContent)
                            {
                                throw new InvalidOperationException($"Expected HTTP 206 for range request, got {(int)resp.StatusCode}");
                            }

                            await using var src = await resp.Content.ReadAsStreamAsync(chunkCts.Token).ConfigureAwait(false);
                            long remaining = range.End - range.Start + 1;
                            while (remaining > 0)
                            {
                                // Each read has its own 20-second limit, linked to the shared
                                // token so a failing worker can stop the others.
                                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(chunkCts.Token);
                                readCts.CancelAfter(TimeSpan.FromSeconds(20));
                                int toRead = (int)Math.Min(buffer.Length, remaining);
                                int read = await src.ReadAsync(buffer.AsMemory(0, toRead), readCts.Token).ConfigureAwait(false);
                                if (read <= 0)
                                {
                                    throw new EndOfStreamException("Unexpected end of range stream");
                                }

                                // RandomAccess writes at explicit offsets without using the
                                // stream's position, so concurrent workers do not disturb each
                                // other.
                                await RandomAccess.WriteAsync(fs.SafeFileHandle, buffer.AsMemory(0, read), writePos, chunkCts.Token).ConfigureAwait(false);
                                writePos += read;
                                remaining -= read;

                                // The byte counter is shared by all workers and updated
                                // atomically; progress is this total over the file size.
                                long current = Interlocked.Add(ref totalDownloaded, read);
                                progress?.Report(Math.Clamp((double)current / totalSize, 0.0, 1.0));
                            }
                            done = true;
                        }
                        catch when (attempt == 0 && !chunkCts.Token.IsCancellationRequested)
                        {
                            long written = writePos - range.Start;
                            if (written > 0)
                            {
                                Interlocked.Add(ref totalDownloaded, -written);
                            }
                        }
                    }

                    if (!done)
                    {
                        throw new TimeoutException("Chunk download failed after retry");
                    }
                }
            }, chunkCts.Token));

            // WhenAll rethrows a worker failure, which reaches the handlers below.
            await Task.WhenAll(workers.ToArray()).ConfigureAwait(false);
            await fs.FlushAsync(ct).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // cancel other workers
            chunkCts.Cancel();
            LogDiag($"(update) chunked download fallback from {uri.Host}: {ex.Message}");
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            return false;
        }
    }

    /// <summary>
    /// 发送请求；主客户端请求失败（如系统代理不可用或连接超时）时，自动切换到直连客户端重试一次。
    /// </summary>
    private async Task<HttpResponseMessage> SendWithDirectFallbackAsync(
        Uri uri,
        string userAgent,
        string? accept,
        HttpCompletionOption completionOption,
        TimeSpan headerTimeout,
        CancellationToken ct)
    {
        // Once direct mode is set, the primary client is skipped for the rest of this instance's
        // life.
        if (_preferDirect && _directHttp is not null)
        {
            using var directReq = BuildRequest(uri, userAgent, accept);
            using var directCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout covers the send up to the completion point: headers only for
            // ResponseHeadersRead, the full body for ResponseContentRead.
            directCts.CancelAfter(headerTimeout);
            return await _directHttp.SendAsync(directReq, completionOption, directCts.Token).ConfigureAwait(false);
        }

        try
        {
            using var primaryReq = BuildRequest(uri, userAgent, accept);
            using var primaryCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            primaryCts.CancelAfter(headerTimeout);
            return await _http.SendAsync(primaryReq, completionOption, primaryCts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested
            && _directHttp is not null
            && (ex is HttpRequestException || ex is OperationCanceledException))
        {
            // Only errors that mention a loopback address switch the instance to direct mode
            // permanently; other failures retry direct for this request only.
            if (IsLoopbackProxyError(ex))
            {
                _preferDirect = true;
                LogDiag($"(update) detected unavailable local system proxy, switching to direct mode for {uri.Host}");
            }
            else
            {
                LogDiag($"(update) primary send failed ({ex.GetType().Name}), retrying direct mode for {uri.Host}");
            }

            // A new request message is built because one that was already sent cannot be sent
            // again.
            using var directReq = BuildRequest(uri, userAgent, accept);
            using var directCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            directCts.CancelAfter(headerTimeout);
            return await _directHttp.SendAsync(directReq, completionOption, directCts.Token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Searches the full exception text, including inner exceptions, so a loopback address anywhere
    /// in the chain counts.
    /// </summary>
    private static bool IsLoopbackProxyError(Exception ex)
    {
        string text = ex.ToString();
        return text.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || text.Contains("localhost", StringComparison.OrdinalIgnoreCase)
            || text.Contains("[::1]", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Candidate order is the main URL, then mirror URLs, then fallback URLs, with each GitHub URL
    /// followed by its proxied variants. Case-insensitive duplicates are removed, keeping the first
    /// position.
    /// </summary>
    private static IReadOnlyList<string> BuildDownloadCandidates(UpdateManifest manifest)
    {
        var list = new List<string>();

        void AddWithGitHubMirrors(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return;
            }

            string u = raw.Trim();
            list.Add(u);
            if (u.StartsWith("https://github.com/", StringComparison.OrdinalIgnoreCase))
            {
                foreach (string prefix in GitHubMirrorPrefixes)
                {
                    list.Add(prefix + u);
                }
            }
        }

        AddWithGitHubMirrors(manifest.DownloadUrl);

        if (manifest.MirrorUrls is not null)
        {
            foreach (string raw in manifest.MirrorUrls)
            {
                AddWithGitHubMirrors(raw);
            }
        }

        if (manifest.FallbackUrls is not null)
        {
            foreach (string raw in manifest.FallbackUrls)
            {
                AddWithGitHubMirrors(raw);
            }
        }

        return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>启动安装程序。</summary>
    public static bool LaunchInstaller(string installerPath)
    {
        if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
        {
            return false;
        }

        // The method returns true once the start call returns; exceptions from starting the
        // process reach the caller.
        Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
        return true;
    }

    /// <summary>比较两个语义化版本号（如 2.3.7 与 2.3.8）；prerelease 后缀会被忽略。</summary>
    public static bool IsNewerVersion(string currentVersion, string remoteVersion)
    {
        // If either version fails to parse, no update is reported.
        if (!TryParseSemVer(currentVersion, out Version cur) || !TryParseSemVer(remoteVersion, out Version rem))
        {
            return false;
        }

        return rem > cur;
    }

    private static bool TryParseSemVer(string? raw, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // A leading v is stripped and everything from the first dash is dropped, e.g.
        // "v2.3.8-beta.1" becomes "2.3.8".
        string s = raw.Trim().TrimStart('v', 'V');
        int dash = s.IndexOf('-');
        if (dash >= 0)
        {
            s = s[..dash];
        }

        if (!Version.TryParse(s, out Version? parsed))
        {
            return false;
        }

        // Missing parts parse as -1 and are raised to 0. Without this, "2.3.0" would compare as
        // newer than "2.3", because Version ranks -1 below 0.
        version = new Version(
            Math.Max(0, parsed.Major),
            Math.Max(0, parsed.Minor),
            Math.Max(0, parsed.Build),
            Math.Max(0, parsed.Revision));
        return true;
    }

    private static async Task<string> ComputeSha256Async(string filePath, CancellationToken ct)
    {
        await using FileStream fs = new(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        byte[] hash = await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false);
        // Returns lowercase hex of 64 characters, compared case-insensitively with the manifest
        // value.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string SanitizeFileSegment(string input)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Each invalid file-name character is replaced with an underscore, e.g. "1.2/3" becomes
        // "1.2_3" in the installer name.
        return new string(input.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    public void Dispose()
    {
        // Clients are disposed only when the primary was created here; an injected primary is left
        // to its owner.
        if (_ownsClient)
        {
            _http.Dispose();
            _directHttp?.Dispose();
        }
    }

    private static HttpRequestMessage BuildRequest(Uri uri, string userAgent, string? accept)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, uri);
        // Headers are added without validation, so unusual User-Agent or Accept values are sent as
        // given.
        req.Headers.TryAddWithoutValidation("User-Agent", userAgent);
        if (!string.IsNullOrEmpty(accept))
        {
            req.Headers.TryAddWithoutValidation("Accept", accept);
        }

        return req;
    }
}
