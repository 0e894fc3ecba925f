using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SydaFen.Services.Account;

/// <summary>
/// Holds timers, HttpClients it may have created, and handlers on static SystemEvents and
/// NetworkChange events, so Dispose must be called to stop the timers and detach those handlers;
/// static event subscriptions otherwise keep the instance reachable.
/// </summary>
public sealed class SupabaseAuthService : ISupabaseAuthService, IDisposable
{
    /// <summary>
    /// Shared by every response deserialization in this class; case-insensitive matching lets JSON
    /// property names bind regardless of their casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    // SemaphoreSlim for the network IO intensive membership check piggy-back
    private readonly System.Threading.SemaphoreSlim _membershipCheckLock = new(1, 1);
    /// <summary>
    /// Guards creation and disposal of _delayedReconnectTimer, so a network or power event and
    /// Dispose never replace or dispose that timer at the same moment.
    /// </summary>
    private readonly object _reconnectTimerLock = new object();

    private readonly SupabaseConfig _config;
    private readonly ISecureSessionStore _sessionStore;
    private readonly OfflineEntitlementCache _entitlementCache;
    private readonly HttpClient _httpClient;
    private readonly HttpClient? _directHttpClient;
    private readonly bool _ownsHttpClient;
    private readonly bool _ownsDirectHttpClient;
    private readonly Func<DateTimeOffset>? _utcNowProvider;
    /// <summary>
    /// Base URL for new requests. It is volatile because SendWithFallbackAsync may switch it to the
    /// fallback from any thread, and OnNetworkChanged resets it to the configured primary.
    /// </summary>
    private volatile string _activeBaseUrl;
    /// <summary>
    /// Empty when no fallback is configured, which makes SendWithFallbackAsync take its
    /// single-endpoint path for every call.
    /// </summary>
    private readonly string _fallbackBaseUrl;
    private volatile bool _preferDirect;
    /// <summary>
    /// Runs CheckMembershipPeriodicAsync on a fixed interval for the life of the service; it is
    /// created in the constructor and disposed only in Dispose.
    /// </summary>
    private System.Threading.Timer? _periodicCheckTimer;
    /// <summary>
    /// One-shot timer set by ScheduleExpiryTimer for the earliest of membership expiry,
    /// offline-grace deadline and the 7-day remember TTL; it is replaced on every schedule and
    /// dropped on sign-out or expiry lock.
    /// </summary>
    private System.Threading.Timer? _expiryTimer;
    /// <summary>
    /// One-shot retry armed after resume or a network change; each new schedule disposes the
    /// previous one, so at most one delayed check is pending.
    /// </summary>
    private System.Threading.Timer? _delayedReconnectTimer;
    /// <summary>
    /// Checked at the top of timer callbacks, event handlers and scheduling so work stops once
    /// Dispose has begun.
    /// </summary>
    private bool _isDisposed;
    /// <summary>
    /// Pending password-recovery values; all three are reset together by ClearPendingRecoveryToken
    /// at the start of each reset request.
    /// </summary>
    private string? _pendingRecoveryEmail;
    private string? _pendingRecoveryCode;
    private string? _pendingRecoveryToken;

    /// <summary>
    /// Clock for all expiry, TTL and grace arithmetic; the provider passed to the internal
    /// constructor replaces the system UTC clock when present.
    /// </summary>
    private DateTimeOffset UtcNow => _utcNowProvider?.Invoke() ?? DateTimeOffset.UtcNow;

    public SupabaseConfig Config => _config;
    public SupabaseSession? CurrentSession { get; private set; }
    public UserProfile? CurrentProfile { get; private set; }
    public MembershipStatus? CurrentMembership { get; private set; }
    /// <summary>
    /// True when the current session has been written to the session store. It decides whether a
    /// refreshed session is re-saved and whether the 7-day remember TTL applies in the periodic
    /// check and expiry timer.
    /// </summary>
    public bool HasStoredSession { get; private set; }
    /// <summary>
    /// Set only after server validation or an accepted offline grace; IsAuthenticated requires it,
    /// while IsSignedIn does not.
    /// </summary>
    public bool SessionValidated { get; private set; }
    /// <summary>
    /// True while the session runs on a cached entitlement without a successful server check; the
    /// first successful periodic check clears it and notifies listeners.
    /// </summary>
    public bool IsOfflineGraceSession { get; private set; }
    public AuthRevocationReason LastRevocationReason { get; private set; }
    public string? LastAuthNotice { get; private set; }
    /// <summary>最近一次管理员 RPC 失败的原因（如 duration_minutes 参数不识别时提示迁移脚本未执行）。</summary>
    public string? LastAdminError { get; private set; }

    /// <summary>
    /// Requires a validated session with a token. A session left in the expired-renewal state keeps
    /// its token but has SessionValidated false, so it is signed in without being authenticated.
    /// </summary>
    public bool IsAuthenticated => SessionValidated && CurrentSession != null && !string.IsNullOrEmpty(CurrentSession.AccessToken);
    public bool IsSignedIn => CurrentSession != null && !string.IsNullOrEmpty(CurrentSession.AccessToken);

    /// <summary>
    /// Entitlement needs both an authenticated session and an active membership; a null membership
    /// counts as inactive.
    /// </summary>
    public bool HasActiveEntitlement => IsAuthenticated && (CurrentMembership?.IsActive ?? false);
    /// <summary>
    /// Redemption is offered only to a signed-in session whose membership state is exactly expired,
    /// which is what EnterExpiredRenewalStateAsync leaves behind while keeping CurrentSession.
    /// </summary>
    public bool CanRedeemCurrentSession => IsSignedIn && string.Equals(CurrentMembership?.State, "expired", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Raised synchronously by NotifyAuthState on whichever thread changed the state, including
    /// timer and network-event threads, so handlers run on that thread.
    /// </summary>
    public event EventHandler<AuthStateChangedEventArgs>? AuthStateChanged;

    /// <summary>
    /// Passes no direct client. With an injected httpClient the fallback path stays off, because
    /// SendWithFallbackAsync requires either an owned client or a direct client; with none injected
    /// the service builds its own pair of clients.
    /// </summary>
    public SupabaseAuthService(
        SupabaseConfig? config = null,
        ISecureSessionStore? sessionStore = null,
        HttpClient? httpClient = null,
        OfflineEntitlementCache? entitlementCache = null)
        : this(config, sessionStore, httpClient, null, entitlementCache)
    {
    }

    /// <summary>
    /// Null config falls back to SupabaseConfig.Load, and a null store or cache gets a default
    /// instance. A direct client is built only when this instance also built the primary one, and
    /// the ownership flags record which clients Dispose must release.
    /// </summary>
    internal SupabaseAuthService(
        SupabaseConfig? config,
        ISecureSessionStore? sessionStore,
        HttpClient? httpClient,
        HttpClient? directHttpClient,
        OfflineEntitlementCache? entitlementCache = null,
        Func<DateTimeOffset>? utcNowProvider = null,
        TimeSpan? periodicCheckInterval = null)
    {
        _config = config ?? SupabaseConfig.Load();
        // Trailing slashes are stripped once here so CreateRequest can append paths that start
        // with '/' without doubling the slash.
        _activeBaseUrl = _config.Url.TrimEnd('/');
        _fallbackBaseUrl = string.IsNullOrWhiteSpace(_config.FallbackUrl) ? string.Empty : _config.FallbackUrl.TrimEnd('/');
        _sessionStore = sessionStore ?? new DpapiSessionStore();
        _entitlementCache = entitlementCache ?? new OfflineEntitlementCache();
        _utcNowProvider = utcNowProvider;
        // The request timeout is the configured seconds but never below 5: TimeoutSeconds 2 gives
        // 5 s, and 20 gives 20 s.
        var timeout = TimeSpan.FromSeconds(Math.Max(5, _config.TimeoutSeconds));
        _ownsHttpClient = httpClient == null;
        _httpClient = httpClient ?? new HttpClient(CreateHandler(useProxy: true))
        {
            Timeout = timeout
        };
        // The direct client is owned only when this instance creates it, which happens just when
        // none was passed and the primary client is owned too.
        _ownsDirectHttpClient = directHttpClient == null && _ownsHttpClient;
        _directHttpClient = directHttpClient ?? (_ownsHttpClient
                ? new HttpClient(CreateHandler(useProxy: false))
                {
                    Timeout = timeout
                }
                : null);

        // Defaults to 30 minutes. The first periodic check runs one full interval after
        // construction, not immediately.
        var interval = periodicCheckInterval ?? TimeSpan.FromMinutes(30);
        // The timer callback awaits the check, which logs errors from its body instead of
        // rethrowing them onto the timer thread.
        _periodicCheckTimer = new System.Threading.Timer(async _ => await CheckMembershipPeriodicAsync().ConfigureAwait(false), null, interval, interval);

        try
        {
            // SystemEvents is a Windows API and may throw where it is unsupported; a failed
            // subscription only loses the resume-triggered recheck.
            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
        }
        catch
        {
            // Ignored
        }

        try
        {
            // Availability and address changes both route to OnNetworkChanged, so one network
            // switch can fire it several times; the delayed-check rescheduling folds those into a
            // single check.
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkChanged;
        }
        catch
        {
            // Ignored
        }

        // Local function that reads _config. The primary client honours the system proxy and the
        // direct one bypasses it. ConnectTimeout is clamped to 3–6 s: TimeoutSeconds 10 gives 6 s,
        // 2 gives 3 s, and 4 gives 4 s.
        System.Net.Http.SocketsHttpHandler CreateHandler(bool useProxy)
        {
            return new System.Net.Http.SocketsHttpHandler
            {
                UseProxy = useProxy,
                PooledConnectionLifetime = TimeSpan.FromMinutes(2),    // 连接池复用
                PooledConnectionIdleTimeout = TimeSpan.FromSeconds(60), // 空闲快速释放
                ConnectTimeout = TimeSpan.FromSeconds(Math.Min(6, Math.Max(3, _config.TimeoutSeconds))),
                KeepAlivePingDelay = TimeSpan.FromSeconds(30),          // 提前 30s HTTP/2 心跳
                KeepAlivePingTimeout = TimeSpan.FromSeconds(5),
                KeepAlivePingPolicy = HttpKeepAlivePingPolicy.WithActiveRequests,
                EnableMultipleHttp2Connections = true                  // HTTP/2 并发复用
            };
        }
    }

    /// <summary>
    /// Set by SignInAsync and reused by sign-up, code verification, password reset and redemption
    /// to decide whether the resulting session is persisted; it defaults to true before any
    /// sign-in.
    /// </summary>
    private bool _keepSignedIn = true;
    /// <summary>
    /// Time of the last successful server membership check. MinValue means never, so the first
    /// network change after start qualifies for a recheck.
    /// </summary>
    private DateTimeOffset _lastOnlineCheckUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// On resume, runs one check at once and schedules another after 4 s. If the first is still
    /// running when the second fires, the non-blocking lock in CheckMembershipPeriodicAsync drops
    /// the second.
    /// </summary>
    private void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        if (e.Mode == Microsoft.Win32.PowerModes.Resume)
        {
            if (IsAuthenticated && !_isDisposed)
            {
                // Fire and forget immediate strict membership reconnect verification
                _ = CheckMembershipPeriodicAsync();
                // Post-resume proxy may need a moment; schedule a delayed retry
                ScheduleDelayedMembershipCheck(TimeSpan.FromSeconds(4));
            }
        }
    }

    private void OnNetworkChanged(object? sender, EventArgs e)
    {
        // Any network event resets the base URL to the configured primary, undoing an earlier
        // switch to the fallback, even when no check is scheduled.
        _preferDirect = false;
        _activeBaseUrl = _config.Url.TrimEnd('/');
        if (!_isDisposed && IsAuthenticated && System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
        {
            // Rechecks only in offline grace or when the last online check is more than a minute
            // old, so a burst of address events right after a successful check sends no extra
            // requests.
            if (IsOfflineGraceSession || (UtcNow - _lastOnlineCheckUtc > TimeSpan.FromMinutes(1)))
            {
                ScheduleDelayedMembershipCheck(TimeSpan.FromSeconds(2));
            }
        }
    }

    /// <summary>安排一次延迟重连校验（休眠恢复 / 网络地址变化后刷新 proxy 探测结果）。</summary>
    private void ScheduleDelayedMembershipCheck(TimeSpan delay)
    {
        // Checked once outside the lock to skip cheaply, and again inside it so no timer is
        // created after Dispose has cleared the slot under the same lock.
        if (_isDisposed) return;
        lock (_reconnectTimerLock)
        {
            if (_isDisposed) return;
            // Disposing the pending timer before creating a new one means repeated events within
            // the delay push the check later instead of queuing several.
            _delayedReconnectTimer?.Dispose();
            _delayedReconnectTimer = new System.Threading.Timer(
                async _ => await CheckMembershipPeriodicAsync().ConfigureAwait(false),
                null, delay, System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Copies the current properties into the event args at call time, so every state change must
    /// be fully applied before this is called or listeners see a mix of old and new values.
    /// </summary>
    private void NotifyAuthState(AuthRevocationReason reason = AuthRevocationReason.None, string? notice = null)
    {
        AuthStateChanged?.Invoke(
            this,
            new AuthStateChangedEventArgs(
                IsAuthenticated,
                SessionValidated,
                CurrentSession?.User,
                CurrentProfile,
                CurrentMembership,
                reason,
                notice,
                CanRedeemCurrentSession));
    }

    /// <summary>
    /// Shifts the server's expiry onto the local clock by removing the server/local skew. Example:
    /// server time 12:00, expiry 13:00, local clock 12:05; the offset is -5 min, so the result is
    /// 13:05. Without ServerNow the offset is zero and ExpiresAt is returned unchanged. A null
    /// expiry gives null.
    /// </summary>
    private static DateTimeOffset? ComputeNormalizedExpiryUtc(MembershipStatus? membership, DateTimeOffset nowUtc)
    {
        if (membership?.ExpiresAt == null)
        {
            return null;
        }

        var serverOffset = (membership.ServerNow ?? nowUtc) - nowUtc;
        return membership.ExpiresAt.Value - serverOffset;
    }

    private static TimeSpan GetRemainingAtUtc(MembershipStatus? membership, DateTimeOffset nowUtc)
    {
        // A null expiry returns zero. Every caller here checks ExpiresAt first, so this branch
        // does not decide expiry; otherwise the signed span from MembershipTimeHelper is compared
        // against zero by callers.
        if (membership?.ExpiresAt == null)
        {
            return TimeSpan.Zero;
        }

        return MembershipTimeHelper.GetRemainingSigned(
            membership.ExpiresAt.Value,
            membership.ServerNow,
            membership.CheckedAtLocal,
            nowUtc.ToLocalTime());
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string relativeUri, string? bearerToken = null, string? baseUrlOverride = null)
    {
        var effectiveBase = (baseUrlOverride ?? _activeBaseUrl).TrimEnd('/');
        var url = relativeUri.StartsWith('/')
            ? effectiveBase + relativeUri
            : effectiveBase + "/" + relativeUri;

        var req = new HttpRequestMessage(method, url);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Every request carries the anon key as apikey. The bearer is the explicit token, else the
        // current access token, else the anon key, so calls made while signed out still send a
        // bearer.
        req.Headers.Add("apikey", _config.AnonKey);
        var token = bearerToken ?? CurrentSession?.AccessToken ?? _config.AnonKey;
        if (!string.IsNullOrEmpty(token))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return req;
    }

    /// <summary>
    /// 502 / 503 / 504 这类临时性代理/后端故障，认为是部分环境下自动接入本地代理所连接的接口上的暂时错误。
    /// </summary>
    private static bool IsProxyTransientFailure(HttpStatusCode status)
        => status == HttpStatusCode.BadGateway
           || status == HttpStatusCode.ServiceUnavailable
           || status == HttpStatusCode.GatewayTimeout;

    /// <summary>判断异常是否由本地回环代理导致（系统代理开启但代理进程已退出）。</summary>
    private static bool IsLoopbackProxyError(Exception ex)
    {
        // ToString includes the message, inner exceptions and stack trace, so a loopback host
        // named anywhere in that chain matches.
        var text = ex.ToString();
        return text.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || text.Contains("localhost", StringComparison.OrdinalIgnoreCase)
            || text.Contains("[::1]", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 发送请求；每次尝试可独立设置超时。
    /// 调用方负责释放返回的 HttpResponseMessage。
    /// </summary>
    private async Task<HttpResponseMessage> SendDirectAwareAsync(
        Func<HttpRequestMessage> buildRequest,
        TimeSpan? attemptTimeout,
        CancellationToken ct,
        bool retryOnTimeout = true)
    {
        // Builds a fresh request per attempt because an HttpRequestMessage cannot be sent twice.
        // With an attempt timeout the send uses a token linked to ct, so either the caller or the
        // timeout cancels it; a timeout then surfaces as TaskCanceledException while ct itself
        // stays uncancelled.
        async Task<HttpResponseMessage> SendOnceAsync(HttpClient client)
        {
            // The request is disposed when the send completes; the response is returned undisposed
            // and belongs to the caller.
            using var req = buildRequest();
            if (attemptTimeout is { } t)
            {
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                attemptCts.CancelAfter(t);
                return await client.SendAsync(req, attemptCts.Token).ConfigureAwait(false);
            }
            return await client.SendAsync(req, ct).ConfigureAwait(false);
        }

        // Every attempt goes through the primary client with the attempt timeout given by the
        // caller.
        return await SendOnceAsync(_httpClient).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns a response the caller must dispose. Non-success statuses are returned rather than
    /// thrown, and 502/503/504 from the primary trigger the fallback. Exceptions from the fallback
    /// attempt propagate to the caller.
    /// </summary>
    private async Task<HttpResponseMessage> SendWithFallbackAsync(HttpMethod method, string relativeUri, object? payload = null, string? bearerToken = null, CancellationToken ct = default, Action<HttpRequestMessage>? configureRequest = null, bool retryOnTimeout = true)
    {
        // Rebuilds the whole request (URL, headers, JSON body, extra headers) for a given base, so
        // the primary and fallback attempts get independent messages.
        HttpRequestMessage Build(string? baseUrl)
        {
            var req = CreateRequest(method, relativeUri, bearerToken, baseUrl);
            if (payload != null)
            {
                req.Content = JsonPayload(payload);
            }
            configureRequest?.Invoke(req);
            return req;
        }

        // Captured once so a concurrent switch of _activeBaseUrl cannot change which base this
        // call treats as primary or fallback.
        var primaryBase = _activeBaseUrl;
        var fallbackBase = _fallbackBaseUrl;

        // 没有独立备用入口时保持原有行为（含调用方可注入的测试端点）。
        if ((!_ownsHttpClient && _directHttpClient == null)
            || string.IsNullOrEmpty(fallbackBase)
            || string.Equals(primaryBase, fallbackBase, StringComparison.OrdinalIgnoreCase))
        {
            return await SendDirectAwareAsync(() => Build(primaryBase), null, ct, retryOnTimeout).ConfigureAwait(false);
        }

        // 主入口超时、网络异常或返回临时 502/503/504 时落到备用入口。
        try
        {
            // The primary attempt gets at least 15 s, or the configured timeout if longer:
            // TimeoutSeconds 10 gives 15 s and 30 gives 30 s. The client's own Timeout still
            // applies on top of this.
            var probeTimeout = TimeSpan.FromSeconds(Math.Max(_config.TimeoutSeconds, 15));
            var response = await SendDirectAwareAsync(
                () => Build(primaryBase), probeTimeout, ct, retryOnTimeout).ConfigureAwait(false);

            // Any status other than 502/503/504, including 4xx, counts as a real answer from the
            // primary and is returned unchanged.
            if (!IsProxyTransientFailure(response.StatusCode))
            {
                return response;
            }

            App.Log($"(auth) Primary endpoint {primaryBase} returned {(int)response.StatusCode}; falling back to {fallbackBase}");
            // Disposed before the fallback attempt so the connection goes back to the pool.
            response.Dispose();
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested && retryOnTimeout)
        {
            // Only a timeout not caused by the caller's token reaches this path; with
            // retryOnTimeout false the exception propagates instead, so one-time requests are not
            // resent.
            App.Log($"(auth) Primary endpoint {primaryBase} timed out; falling back to {fallbackBase}");
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is System.Net.Sockets.SocketException)
        {
            App.Log($"(auth) Primary endpoint {primaryBase} failed ({ex.Message}); falling back to {fallbackBase}");
        }

        // The fallback attempt has no per-attempt timeout beyond the client's, and its exceptions
        // are not caught here.
        var fallbackResponse = await SendDirectAwareAsync(() => Build(fallbackBase), null, ct, retryOnTimeout).ConfigureAwait(false);
        if (!IsProxyTransientFailure(fallbackResponse.StatusCode))
        {
            // The switch sticks: later requests start from the fallback until OnNetworkChanged
            // resets the base. A transient status from the fallback leaves the primary as the
            // active base.
            _activeBaseUrl = fallbackBase;
        }

        return fallbackResponse;
    }

    /// <summary>
    /// Uses default serializer options, so property names of anonymous objects, such as p_count,
    /// are sent exactly as written.
    /// </summary>
    private static StringContent JsonPayload(object data)
    {
        var json = JsonSerializer.Serialize(data);
        return new StringContent(json, Encoding.UTF8, "application/json");
    }

    /// <summary>
    /// Pulls a (code, message) pair out of the various error body shapes. A nested error object
    /// gives its message as both code and message. Otherwise code comes from error_code or code,
    /// and message from msg, message or error_description, first match wins. A body that is not
    /// JSON gives an empty code and the raw body as message.
    /// </summary>
    private static (string Code, string Message) ParseError(string responseBody, HttpStatusCode statusCode)
    {
        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            var root = doc.RootElement;

            if (root.TryGetProperty("error", out var errObj) && errObj.ValueKind == JsonValueKind.Object)
            {
                var msg = errObj.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
                return (msg, msg);
            }

            string code = string.Empty;
            if (root.TryGetProperty("error_code", out var ecEl))
            {
                code = ecEl.GetString() ?? string.Empty;
            }
            else if (root.TryGetProperty("code", out var cEl))
            {
                // ToString instead of GetString because code may be a number: 400 becomes "400".
                code = cEl.ToString();
            }

            string message = string.Empty;
            if (root.TryGetProperty("msg", out var msgEl))
            {
                message = msgEl.GetString() ?? string.Empty;
            }
            else if (root.TryGetProperty("message", out var mEl))
            {
                message = mEl.GetString() ?? string.Empty;
            }
            else if (root.TryGetProperty("error_description", out var edEl))
            {
                message = edEl.GetString() ?? string.Empty;
            }

            return (code, message);
        }
        catch
        {
            return (string.Empty, responseBody);
        }
    }

    private static AuthResult MapError(HttpStatusCode statusCode, string responseBody)
    {
        // Business codes are tested first, then rate limiting, then standard auth errors, each by
        // exact code or a lowercase substring of the message. The first match wins, so order
        // matters where texts overlap.
        var (code, message) = ParseError(responseBody, statusCode);
        var lowerMessage = message.ToLowerInvariant();
        // Lowercased copy of the code, used only for the rate-limit substring test.
        var intentCodeError = code.ToLowerInvariant();

        // 优先按业务码（会员码等）分流，再回落到 Auth 标准错误
        if (code == "INVITE_CODE_REQUIRED" || lowerMessage.Contains("invite_code_required"))
        {
            return AuthResult.Fail(AuthStatus.InviteCodeRequired, "请输入会员码。");
        }

        if (code == "INVITE_CODE_INVALID" || lowerMessage.Contains("invite_code_invalid"))
        {
            return AuthResult.Fail(AuthStatus.InviteCodeInvalid, "会员码无效，请检查是否输入正确。");
        }

        if (code == "INVITE_CODE_USED" || lowerMessage.Contains("invite_code_used"))
        {
            return AuthResult.Fail(AuthStatus.InviteCodeUsed, "该会员码已被使用。");
        }

        if (code == "INVITE_CODE_IN_USE" || lowerMessage.Contains("invite_code_in_use"))
        {
            return AuthResult.Fail(AuthStatus.InviteCodeInUse, "该会员码正在被使用，请 1 小时后再试。");
        }

        if (code == "SIGNUP_METHOD_NOT_ALLOWED" || lowerMessage.Contains("signup_method_not_allowed"))
        {
            return AuthResult.Fail(AuthStatus.UnknownError, "仅支持邮箱与会员码注册。");
        }

        if (code == "SIGNUP_UNAVAILABLE" || lowerMessage.Contains("signup_unavailable"))
        {
            return AuthResult.Fail(AuthStatus.UnknownError, "注册服务暂时不可用，请稍后重试。");
        }

        // Any 429 status, or a code containing rate_limit, maps to RateLimited whatever the
        // message says.
        if (statusCode == HttpStatusCode.TooManyRequests
            || code == "over_request_rate_limit"
            || intentCodeError.Contains("rate_limit"))
        {
            return AuthResult.Fail(AuthStatus.RateLimited, "操作过于频繁，请稍后再试。");
        }

        if (code == "email_provider_disabled" || lowerMessage.Contains("email logins are disabled"))
        {
            return AuthResult.Fail(AuthStatus.NotConfigured, "云端尚未启用邮箱登录，请联系管理员。");
        }

        if (lowerMessage.Contains("invalid login credentials") || code == "invalid_credentials")
        {
            return AuthResult.Fail(AuthStatus.InvalidCredentials, "邮箱或密码错误。");
        }

        if (lowerMessage.Contains("email not confirmed") || code == "email_not_confirmed")
        {
            return AuthResult.Fail(AuthStatus.EmailNotConfirmed, "邮箱尚未验证，请查收验证码邮件输入验证码。");
        }

        if (lowerMessage.Contains("user already registered") || code == "user_already_exists")
        {
            return AuthResult.Fail(AuthStatus.UserAlreadyExists, "该邮箱已被注册，请直接登录或找回密码。");
        }

        if (lowerMessage.Contains("password should be at least") || lowerMessage.Contains("weak password") || code == "weak_password")
        {
            return AuthResult.Fail(AuthStatus.WeakPassword, "密码强度不足，请至少输入 8 位字符。");
        }

        // Reusing the old password shares the WeakPassword status but carries its own message.
        if (code == "same_password" || lowerMessage.Contains("new password should be different from the old password") || lowerMessage.Contains("should be different from the old password"))
        {
            return AuthResult.Fail(AuthStatus.WeakPassword, "新密码不能与旧密码相同，请重新设置。");
        }

        // Expired or rejected one-time codes share the InvalidCredentials status with wrong
        // passwords.
        if (lowerMessage.Contains("otp expired") || lowerMessage.Contains("token has expired or is invalid") || code == "otp_expired")
        {
            return AuthResult.Fail(AuthStatus.InvalidCredentials, "验证码错误或已过期，请重新获取。");
        }

        // Unmatched errors surface the server's message. If it is blank, the HTTP code is shown:
        // an empty 500 body gives a message containing 500.
        return AuthResult.Fail(AuthStatus.UnknownError, string.IsNullOrWhiteSpace(message) ? $"服务器响应异常 (HTTP {(int)statusCode})" : message);
    }

    // ---- Auth ----

    public async Task<AuthResult> SignUpAsync(string email, string password, string? inviteCode, CancellationToken ct = default)
    {
        // Checks run locally before any request: a configured service, an invite code that
        // Normalize accepts, and a password of at least 8 characters. The normalized code travels
        // in user metadata as invite_code.
        if (!_config.IsConfigured)
        {
            return AuthResult.Fail(AuthStatus.NotConfigured, "账号服务尚未配置，请在配置文件中设置 Supabase 项目 URL 与公开 Key。");
        }

        var cleanEmail = email.Trim();
        // An empty result from Normalize means the code's format was rejected.
        var normalizedCode = InviteCodeHelper.Normalize(inviteCode);
        if (string.IsNullOrEmpty(normalizedCode))
        {
            return AuthResult.Fail(AuthStatus.InviteCodeInvalid, "会员码格式无效，请检查是否输入正确（需 12 位有效字符）。");
        }

        if (string.IsNullOrEmpty(password) || password.Length < 8)
        {
            return AuthResult.Fail(AuthStatus.WeakPassword, "密码长度至少需要 8 个字符。");
        }

        try
        {
            var payload = new Dictionary<string, object?>
            {
                ["email"] = cleanEmail,
                ["password"] = password,
                ["data"] = new Dictionary<string, string>
                {
                    ["invite_code"] = normalizedCode
                }
            };

            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/auth/v1/signup", payload, ct: ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                return MapError(resp.StatusCode, body);
            }

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A successful response with an empty identities array is treated as an account that
            // already exists.
            if (root.TryGetProperty("identities", out var idsEl)
                && idsEl.ValueKind == JsonValueKind.Array
                && idsEl.GetArrayLength() == 0)
            {
                return AuthResult.Fail(AuthStatus.UserAlreadyExists, "该邮箱已被注册，请直接登录或找回密码。");
            }

            // The user may be nested under a user property or be the root object itself,
            // recognised by an id field; otherwise it stays null.
            SupabaseUser? user = null;
            if (root.TryGetProperty("user", out var userEl))
            {
                user = JsonSerializer.Deserialize<SupabaseUser>(userEl.GetRawText(), JsonOpts);
            }
            else if (root.TryGetProperty("id", out _))
            {
                user = JsonSerializer.Deserialize<SupabaseUser>(body, JsonOpts);
            }

            // When the response already carries a session with a token, membership is validated
            // right away instead of waiting for the emailed code.
            if (root.TryGetProperty("session", out var sessionEl) && sessionEl.ValueKind != JsonValueKind.Null)
            {
                var session = JsonSerializer.Deserialize<SupabaseSession>(sessionEl.GetRawText(), JsonOpts);
                if (session != null && !string.IsNullOrEmpty(session.AccessToken))
                {
                    if (session.User == null) session.User = user;
                    var preAuth = await ValidateAndActivateServerMembershipAsync(
                        session,
                        _keepSignedIn,
                        "注册成功并已激活会员！",
                        "未检测到有效的会员记录，请联系管理员。",
                        AuthStatus.NoReservation,
                        ct).ConfigureAwait(false);

                    // A failed activation is not returned; the flow falls through to the
                    // pending-verification result. ValidateAndActivateServerMembershipAsync may
                    // already have signed out or locked the session in that case.
                    if (preAuth.IsSuccess)
                    {
                        return preAuth;
                    }
                }
            }

            return AuthResult.PendingVerification("注册申请已提交。6 位验证码已发送至 " + InviteCodeHelper.MaskEmail(cleanEmail) + "，1 小时内有效。", user);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // A TaskCanceledException with the caller's token uncancelled counts as a timeout; a
            // caller cancellation falls through to the last catch and is reported as an unknown
            // error.
            return AuthResult.Fail(AuthStatus.Timeout, "请求超时，请稍后重试。");
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is System.Net.Sockets.SocketException)
        {
            App.Log($"(auth) SignUp network error: {ex.GetType().Name} - {ex.Message} (Inner: {ex.InnerException?.Message})");
            return AuthResult.Fail(AuthStatus.NetworkError, "网络连接失败，请检查网络设置。");
        }
        catch (Exception ex)
        {
            App.Log("(auth) SignUp error: " + ex.GetType().Name + " - " + ex.Message);
            return AuthResult.Fail(AuthStatus.UnknownError, "注册失败: " + ex.Message);
        }
    }

    public async Task<AuthResult> VerifySignupCodeAsync(string email, string code, CancellationToken ct = default)
    {
        // Verifies the emailed code as type signup, retries once as type email if rejected, and
        // reports the error of the second attempt only. retryOnTimeout false makes a timeout on
        // the primary propagate instead of resending the one-time code to the fallback.
        if (!_config.IsConfigured)
        {
            return AuthResult.Fail(AuthStatus.NotConfigured, "账号服务尚未配置。");
        }

        var cleanEmail = email.Trim();
        var cleanCode = code.Trim();

        try
        {
            var payload = new { type = "signup", email = cleanEmail, token = cleanCode };
            string body;
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/auth/v1/verify", payload, ct: ct, retryOnTimeout: false).ConfigureAwait(false);
            body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                // Fallback to type="email" in case signup token is configured as email type
                var altPayload = new { type = "email", email = cleanEmail, token = cleanCode };
                using var altResp = await SendWithFallbackAsync(HttpMethod.Post, "/auth/v1/verify", altPayload, ct: ct, retryOnTimeout: false).ConfigureAwait(false);
                var altBody = await altResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                if (!altResp.IsSuccessStatusCode)
                {
                    return MapError(altResp.StatusCode, altBody);
                }
                body = altBody;
            }

            // The verify response body is itself the session JSON.
            var session = JsonSerializer.Deserialize<SupabaseSession>(body, JsonOpts);
            if (session == null || string.IsNullOrEmpty(session.AccessToken))
            {
                return AuthResult.Fail(AuthStatus.UnknownError, "验证返回数据解析异常。");
            }

            // Passes an admin greeting, so an admin account is told apart from a normal activation
            // in the result message.
            var postAuth = await ValidateAndActivateServerMembershipAsync(
                session,
                _keepSignedIn,
                "邮箱验证成功，会员已激活！",
                "邮箱已验证，但会员码已失效或已被他人使用，请联系管理员。",
                AuthStatus.NoReservation,
                ct,
                "欢迎回来，系统管理员！已激活永久管理权限。").ConfigureAwait(false);

            return postAuth;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return AuthResult.Fail(AuthStatus.Timeout, "请求超时，请稍后重试。");
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is System.Net.Sockets.SocketException)
        {
            App.Log($"(auth) VerifySignupCode network error: {ex.GetType().Name} - {ex.Message} (Inner: {ex.InnerException?.Message})");
            return AuthResult.Fail(AuthStatus.NetworkError, "网络连接失败，请检查网络设置。");
        }
        catch (Exception ex)
        {
            App.Log("(auth) VerifySignupCode error: " + ex.GetType().Name + " - " + ex.Message);
            return AuthResult.Fail(AuthStatus.UnknownError, "验证失败: " + ex.Message);
        }
    }

    public async Task<AuthResult> ResendSignupCodeAsync(string email, CancellationToken ct = default)
    {
        // Asks the server to send the signup code again; success carries no session and changes no
        // local state.
        if (!_config.IsConfigured)
        {
            return AuthResult.Fail(AuthStatus.NotConfigured, "账号服务尚未配置。");
        }

        try
        {
            var payload = new { type = "signup", email = email.Trim() };
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/auth/v1/resend", payload, ct: ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                return MapError(resp.StatusCode, body);
            }

            return AuthResult.Ok("验证码已重新发送，请查收邮件。");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return AuthResult.Fail(AuthStatus.Timeout, "请求超时，请稍后重试。");
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is System.Net.Sockets.SocketException)
        {
            App.Log($"(auth) ResendSignupCode network error: {ex.GetType().Name} - {ex.Message} (Inner: {ex.InnerException?.Message})");
            return AuthResult.Fail(AuthStatus.NetworkError, "网络连接失败，请检查网络设置。");
        }
        catch (Exception ex)
        {
            App.Log("(auth) ResendSignupCode error: " + ex.GetType().Name + " - " + ex.Message);
            return AuthResult.Fail(AuthStatus.UnknownError, "重新发送失败: " + ex.Message);
        }
    }

    public async Task<AuthResult> SignInAsync(string email, string password, bool keepSignedIn = true, CancellationToken ct = default)
    {
        if (!_config.IsConfigured)
        {
            return AuthResult.Fail(AuthStatus.NotConfigured, "账号服务尚未配置，请在配置文件中设置 Supabase 项目 URL 与公开 Key。");
        }

        // Stored before the request, so later verification, reset and redemption reuse this
        // persistence choice even if this sign-in fails.
        _keepSignedIn = keepSignedIn;

        try
        {
            var payload = new { email = email.Trim(), password = password };

            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/auth/v1/token?grant_type=password", payload, ct: ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                return MapError(resp.StatusCode, body);
            }

            var session = JsonSerializer.Deserialize<SupabaseSession>(body, JsonOpts);
            if (session == null || string.IsNullOrEmpty(session.AccessToken))
            {
                return AuthResult.Fail(AuthStatus.UnknownError, "登录返回数据解析异常。");
            }

            // keepSignedIn decides persistence; false makes the activation helper clear any stored
            // session and the entitlement cache.
            return await ValidateAndActivateServerMembershipAsync(
                session,
                keepSignedIn,
                "登录成功。",
                "未检测到有效的会员记录，请联系管理员。",
                AuthStatus.NoReservation,
                ct).ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return AuthResult.Fail(AuthStatus.Timeout, "请求超时，请稍后重试。");
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is System.Net.Sockets.SocketException)
        {
            App.Log($"(auth) SignIn network error: {ex.GetType().Name} - {ex.Message} (Inner: {ex.InnerException?.Message})");
            return AuthResult.Fail(AuthStatus.NetworkError, "网络连接失败，请检查网络设置。");
        }
        catch (Exception ex)
        {
            App.Log("(auth) SignIn error: " + ex.GetType().Name + " - " + ex.Message);
            return AuthResult.Fail(AuthStatus.UnknownError, "登录失败: " + ex.Message);
        }
    }

    public async Task<AuthResult> RefreshSessionAsync(CancellationToken ct = default)
    {
        // Needs a refresh token on the current session. It replaces CurrentSession but does not
        // re-check membership or raise AuthStateChanged.
        if (!_config.IsConfigured || CurrentSession == null || string.IsNullOrEmpty(CurrentSession.RefreshToken))
        {
            return AuthResult.Fail(AuthStatus.NotConfigured, "无可刷新的登录态。");
        }

        // These client-side fields are not part of the token response, so they are captured here
        // and copied onto the new session. Otherwise a refresh would restart the 7-day remember
        // clock and drop the cached expiry.
        var prevRememberedAt = CurrentSession.RememberedAtUtc;
        var prevMemberExpiry = CurrentSession.MembershipExpiresAtUtc;
        var prevUser = CurrentSession.User;

        try
        {
            var payload = new { refresh_token = CurrentSession.RefreshToken };
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/auth/v1/token?grant_type=refresh_token", payload, ct: ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                // Server errors and 429 keep the session and report NetworkError, which
                // RestoreSessionAsync treats as a cue for offline grace.
                if ((int)resp.StatusCode >= 500 || resp.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    return AuthResult.Fail(AuthStatus.NetworkError, $"服务器暂不可用 (HTTP {(int)resp.StatusCode})，请稍后重试。");
                }

                // Any other failure status signs out locally before returning the mapped error, so
                // callers find CurrentSession null afterwards.
                await SignOutWithReasonAsync(AuthRevocationReason.SignedOut, "登录凭据已失效，请重新登录。").ConfigureAwait(false);
                return MapError(resp.StatusCode, body);
            }

            var session = JsonSerializer.Deserialize<SupabaseSession>(body, JsonOpts);
            if (session != null && !string.IsNullOrEmpty(session.AccessToken))
            {
                session.RememberedAtUtc = prevRememberedAt;
                session.MembershipExpiresAtUtc = prevMemberExpiry;
                session.User ??= prevUser;

                CurrentSession = session;
                // Re-saved only when a stored copy exists, so a session the user chose not to keep
                // stays out of the store.
                if (HasStoredSession)
                {
                    await _sessionStore.SaveSessionAsync(session, ct).ConfigureAwait(false);
                }

                return AuthResult.Ok("登录态已刷新。", user: session.User, session: session, profile: CurrentProfile, membership: CurrentMembership);
            }

            return AuthResult.Fail(AuthStatus.UnknownError, "刷新会话解析失败。");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return AuthResult.Fail(AuthStatus.Timeout, "刷新会话超时，请稍后重试。");
        }
        catch (Exception ex)
        {
            // Every other exception, including network errors, returns NetworkError and leaves the
            // session as it was.
            App.Log("(auth) RefreshSession error: " + ex.GetType().Name + " - " + ex.Message);
            return AuthResult.Fail(AuthStatus.NetworkError, "刷新会话失败，网络异常。");
        }
    }

    public async Task<AuthResult> RestoreSessionAsync(CancellationToken ct = default)
    {
        // Restores the stored session at start-up: enforce the 7-day remember TTL, refresh an
        // expired token, confirm the token with /auth/v1/user, then run full membership
        // validation. Network errors, timeouts, 429 and 5xx go to TryResolveOfflineGraceAsync;
        // other auth failures sign out.
        if (!_config.IsConfigured)
        {
            return AuthResult.Fail(AuthStatus.NotConfigured, "账号服务尚未配置。");
        }

        SupabaseSession? saved = null;
        try
        {
            saved = await _sessionStore.LoadSessionAsync(ct).ConfigureAwait(false);
            // With no saved token, state is reset and listeners are told about the signed-out
            // state; NotConfigured serves as the no-session result.
            if (saved == null || string.IsNullOrEmpty(saved.AccessToken))
            {
                HasStoredSession = false;
                SessionValidated = false;
                IsOfflineGraceSession = false;
                CurrentSession = null;
                NotifyAuthState();
                return AuthResult.Fail(AuthStatus.NotConfigured, "未发现已保存的登录凭据。");
            }

            // Set before validation so a refresh re-saves the session and the periodic TTL check
            // applies to it.
            HasStoredSession = true;

            if (saved.IsRememberedLoginExpired(UtcNow))
            {
                await SignOutWithReasonAsync(
                    AuthRevocationReason.RememberedLoginExpired,
                    "记住登录状态已超过 7 天有效期，请重新输入密码登录。").ConfigureAwait(false);
                return AuthResult.Fail(AuthStatus.SessionExpired, "记住登录状态已超过 7 天有效期，请重新输入密码登录。");
            }

            SupabaseSession sessionToValidate = saved;
            // CurrentSession must be set because RefreshSessionAsync reads the refresh token from
            // it.
            if (saved.IsExpired && !string.IsNullOrEmpty(saved.RefreshToken))
            {
                CurrentSession = saved;
                var refreshRes = await RefreshSessionAsync(ct).ConfigureAwait(false);
                // A failed refresh may already have signed out and cleared CurrentSession; the
                // null check avoids a second sign-out in that case.
                if (!refreshRes.IsSuccess || CurrentSession == null)
                {
                    if (refreshRes.Status == AuthStatus.NetworkError || refreshRes.Status == AuthStatus.Timeout)
                    {
                        return await TryResolveOfflineGraceAsync(saved).ConfigureAwait(false);
                    }
                    if (CurrentSession != null)
                    {
                        await SignOutWithReasonAsync(AuthRevocationReason.SignedOut, refreshRes.Message).ConfigureAwait(false);
                    }
                    return refreshRes;
                }
                sessionToValidate = CurrentSession;
            }

            // Uses the explicit access token, since CurrentSession may still be null here when the
            // saved token had not expired.
            using var resp = await SendWithFallbackAsync(HttpMethod.Get, "/auth/v1/user", null, sessionToValidate.AccessToken!, ct).ConfigureAwait(false);
            // A 401 on a token that looked valid triggers one refresh with the same handling as
            // above. The /user call is not repeated afterwards, so the user on the saved session
            // is kept.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && !string.IsNullOrEmpty(sessionToValidate.RefreshToken))
            {
                CurrentSession = sessionToValidate;
                var refreshRes = await RefreshSessionAsync(ct).ConfigureAwait(false);
                if (!refreshRes.IsSuccess || CurrentSession == null)
                {
                    if (refreshRes.Status == AuthStatus.NetworkError || refreshRes.Status == AuthStatus.Timeout)
                    {
                        return await TryResolveOfflineGraceAsync(saved).ConfigureAwait(false);
                    }
                    if (CurrentSession != null)
                    {
                        await SignOutWithReasonAsync(AuthRevocationReason.SignedOut, refreshRes.Message).ConfigureAwait(false);
                    }
                    return refreshRes;
                }
                sessionToValidate = CurrentSession;
            }
            else if (resp.StatusCode == HttpStatusCode.TooManyRequests || (int)resp.StatusCode >= 500)
            {
                // 429 and 5xx are treated like being offline, so the saved session survives if its
                // cached entitlement allows.
                return await TryResolveOfflineGraceAsync(saved).ConfigureAwait(false);
            }
            else if (!resp.IsSuccessStatusCode)
            {
                // Any other non-success status, such as 403, means the stored token is no longer
                // accepted.
                await SignOutWithReasonAsync(AuthRevocationReason.SignedOut, "已保存的登录态已失效，请重新登录。").ConfigureAwait(false);
                return AuthResult.Fail(AuthStatus.InvalidCredentials, "已保存的登录态已失效，请重新登录。");
            }
            else
            {
                // Updates the session's user from the server; a null deserialization keeps the
                // saved user.
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var user = JsonSerializer.Deserialize<SupabaseUser>(body, JsonOpts);
                if (user != null)
                {
                    sessionToValidate.User = user;
                }
            }

            // persistSession is always true here, because this path starts from a session that was
            // stored.
            return await ValidateAndActivateServerMembershipAsync(
                sessionToValidate,
                persistSession: true,
                successMessage: "登录态已成功恢复并验证。",
                missingMembershipMessage: "未检测到有效的会员记录，请联系管理员。",
                missingStatus: AuthStatus.NoReservation,
                ct: ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is System.Net.Sockets.SocketException || ex is TaskCanceledException)
        {
            // Transport failures and timeouts go to offline grace. If loading from the store
            // itself failed, there is no saved session to fall back on, so the state is reset
            // instead.
            if (saved != null)
            {
                return await TryResolveOfflineGraceAsync(saved).ConfigureAwait(false);
            }
            SessionValidated = false;
            IsOfflineGraceSession = false;
            CurrentMembership = null;
            NotifyAuthState();
            return AuthResult.Fail(AuthStatus.NetworkError, "网络不可用，暂未验证登录态。本地功能不受影响。");
        }
        catch (Exception ex)
        {
            // Other exceptions, such as a store read or JSON failure, are logged and leave the
            // current state untouched.
            App.Log("(auth) RestoreSession error: " + ex.GetType().Name + " - " + ex.Message);
            return AuthResult.Fail(AuthStatus.NetworkError, "恢复登录态失败，网络或本地存储异常。");
        }
    }

    public Task<AuthResult> SignOutAsync(bool revokeRemote = true, CancellationToken ct = default)
    {
        // User-initiated sign-out; it is the only path that asks the server to revoke the token by
        // default.
        return SignOutWithReasonAsync(AuthRevocationReason.SignedOut, "已安全退出登录。", revokeRemote, ct);
    }

    private async Task<AuthResult> SignOutWithReasonAsync(
        AuthRevocationReason reason,
        string noticeMessage,
        bool revokeRemote = false,
        CancellationToken ct = default)
    {
        // Local state and the store are cleared and listeners notified before the remote logout,
        // which runs under a 4 s budget; its failure is only logged, so local sign-out does not
        // depend on the network.
        _expiryTimer?.Dispose();
        _expiryTimer = null;

        // Token captured before CurrentSession is cleared, since CreateRequest would otherwise
        // send the anon key as bearer.
        string? accessTokenToRevoke = (revokeRemote && _config.IsConfigured) ? CurrentSession?.AccessToken : null;

        CurrentSession = null;
        CurrentProfile = null;
        CurrentMembership = null;
        // Clearing the entitlement cache stops a later offline restore from reviving this account.
        _entitlementCache.Clear();
        SessionValidated = false;
        HasStoredSession = false;
        IsOfflineGraceSession = false;
        LastRevocationReason = reason;
        LastAuthNotice = noticeMessage;

        await _sessionStore.ClearSessionAsync(ct).ConfigureAwait(false);
        NotifyAuthState(reason, noticeMessage);

        if (!string.IsNullOrEmpty(accessTokenToRevoke))
        {
            try
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(4));
                // The response is disposed unread; only reaching the logout endpoint matters.
                using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/auth/v1/logout", null, accessTokenToRevoke, timeoutCts.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                App.Log("(auth) Remote logout call ignored: " + ex.Message);
            }
        }

        return AuthResult.Ok(noticeMessage ?? "已安全退出登录。");
    }

    private async Task EnterExpiredRenewalStateAsync(
        MembershipStatus membership,
        string message,
        CancellationToken ct = default)
    {
        // Locks the account into renewal-only mode. CurrentSession is kept so IsSignedIn stays
        // true and RedeemCodeAsync can run, but SessionValidated is false, the store and cache are
        // cleared, and the passed membership object is mutated to state expired so
        // CanRedeemCurrentSession turns true.
        _expiryTimer?.Dispose();
        _expiryTimer = null;

        membership.State = "expired";
        CurrentMembership = membership;
        SessionValidated = false;
        IsOfflineGraceSession = false;
        // The store is cleared too, so after a restart the renewal state is gone and a fresh
        // sign-in is required.
        HasStoredSession = false;
        _entitlementCache.Clear();
        LastRevocationReason = AuthRevocationReason.MembershipExpired;
        LastAuthNotice = message;

        await _sessionStore.ClearSessionAsync(ct).ConfigureAwait(false);
        NotifyAuthState(AuthRevocationReason.MembershipExpired, message);
    }

    // ----- Shared Post-Authentication helper -----

    private async Task<AuthResult> ValidateAndActivateServerMembershipAsync(
        SupabaseSession session,
        bool persistSession,
        string successMessage,
        string missingMembershipMessage,
        AuthStatus missingStatus,
        CancellationToken ct,
        string? adminSuccessMessage = null)
    {
        // Shared final step of every online sign-in path. CurrentSession is set first because the
        // three parallel requests below read its access token. On rejection it signs out or enters
        // the expired state and returns a failure; on success it stores membership, persists or
        // clears the session, arms the expiry timer and notifies.
        CurrentSession = session;

        // 并发请求会员状态、管理员身份与账号资料，显著加速激活
        var membershipTask = GetMembershipAsync(ct);
        var isAdminTask = CheckIsAdminAsync(ct);
        var profileTask = FetchProfileAsync(session.User?.Id, ct);

        // The three calls catch their own exceptions and return null, false or a fallback profile,
        // so request failures do not make WhenAll throw.
        await Task.WhenAll(membershipTask, isAdminTask, profileTask).ConfigureAwait(false);

        var membership = membershipTask.Result;
        var isAdmin = isAdminTask.Result;
        var nowUtc = UtcNow;

        // 管理员账号没有有效会员记录时，本地构造永久 admin 档位。
        if (isAdmin && (membership == null || !membership.IsActive))
        {
            // Admin accounts without an active record get a synthetic active membership running
            // 100 years. ScheduleExpiryTimer and the periodic check both return early for the
            // admin tier, so it never triggers expiry.
            membership = new MembershipStatus
            {
                State = "active",
                Tier = "admin",
                StartsAt = nowUtc,
                ExpiresAt = nowUtc.AddYears(100),
                ServerNow = nowUtc,
                CheckedAtLocal = nowUtc.ToLocalTime()
            };
        }

        // Admins skip all three rejection branches. Expired is checked first and keeps the session
        // for renewal, while suspended and missing memberships sign out.
        if (!isAdmin && string.Equals(membership?.State, "expired", StringComparison.OrdinalIgnoreCase))
        {
            // When GetLocalExpiryTime gives null, the message uses a generic wording in place of a
            // date.
            var expiredMsg = $"会员已于 {membership?.GetLocalExpiryTime()?.ToString("yyyy-MM-dd HH:mm") ?? "之前"} 到期，请兑换续期码或联系管理员。";
            // CancellationToken.None so the state change completes even if the caller has
            // cancelled meanwhile.
            await EnterExpiredRenewalStateAsync(
                membership!,
                expiredMsg,
                CancellationToken.None).ConfigureAwait(false);

            return AuthResult.Fail(
                AuthStatus.MembershipExpired,
                expiredMsg);
        }

        if (!isAdmin && string.Equals(membership?.State, "suspended", StringComparison.OrdinalIgnoreCase))
        {
            await SignOutWithReasonAsync(
                AuthRevocationReason.MembershipSuspended,
                "账号已被管理员暂停，如需恢复请联系管理员。").ConfigureAwait(false);

            return AuthResult.Fail(AuthStatus.MembershipSuspended, "账号已被管理员暂停，如需恢复请联系管理员。");
        }

        if (!isAdmin && (membership == null || !membership.IsActive))
        {
            await SignOutWithReasonAsync(
                AuthRevocationReason.NoMembership,
                missingMembershipMessage).ConfigureAwait(false);

            return AuthResult.Fail(missingStatus, missingMembershipMessage);
        }

        // Admins skip device registration. A null result from a network or server error lets
        // sign-in proceed, as does any failure other than device_limit_exceeded.
        var deviceVerifyResult = isAdmin ? null : await RegisterCurrentDeviceAsync(3, ct).ConfigureAwait(false);
        if (deviceVerifyResult != null && !deviceVerifyResult.Ok)
        {
            var isLimitExceeded = string.Equals(deviceVerifyResult.Error, "device_limit_exceeded", StringComparison.OrdinalIgnoreCase);
            if (isLimitExceeded)
            {
                // The counts come from the server's reply: DeviceCount 3 and MaxDevices 3 give
                // "3/3".
                var limitMessage = $"当前账号已绑定 {deviceVerifyResult.DeviceCount}/{deviceVerifyResult.MaxDevices} 台设备，已达上限。请先在已登录设备的账号中心解绑旧设备后再试。";
                await SignOutWithReasonAsync(
                    AuthRevocationReason.DeviceLimitExceeded,
                    limitMessage).ConfigureAwait(false);

                return AuthResult.Fail(AuthStatus.DeviceLimitExceeded, limitMessage);
            }
        }

        CurrentMembership = membership;
        // The remember clock starts at the first successful activation and is kept on later ones;
        // RedeemCodeAsync restarts it explicitly.
        session.RememberedAtUtc ??= nowUtc;
        // Stores the skew-adjusted expiry on the session, so offline checks can compare it against
        // the local clock.
        session.MembershipExpiresAtUtc = ComputeNormalizedExpiryUtc(membership, nowUtc);

        // Not persisting also wipes any stored session and the entitlement cache, so a sign-in
        // without keep-signed-in cannot be restored offline later.
        if (persistSession)
        {
            await _sessionStore.SaveSessionAsync(session, ct).ConfigureAwait(false);
            HasStoredSession = true;
            if (membership != null && !string.IsNullOrEmpty(session.User?.Id))
            {
                _entitlementCache.Save(session.User.Id, membership, nowUtc);
            }
        }
        else
        {
            await _sessionStore.ClearSessionAsync(ct).ConfigureAwait(false);
            HasStoredSession = false;
            _entitlementCache.Clear();
        }

        SessionValidated = true;
        IsOfflineGraceSession = false;
        LastRevocationReason = AuthRevocationReason.None;
        LastAuthNotice = null;
        // Records an online check for OnNetworkChanged's one-minute throttle.
        _lastOnlineCheckUtc = nowUtc;
        ScheduleExpiryTimer(membership);
        NotifyAuthState();

        var finalMessage = isAdmin && !string.IsNullOrEmpty(adminSuccessMessage) ? adminSuccessMessage : successMessage;
        return AuthResult.Ok(finalMessage, user: session.User, session: session, profile: CurrentProfile, membership: membership);
    }

    private async Task<AuthResult> TryResolveOfflineGraceAsync(SupabaseSession saved)
    {
        // Decides whether a saved session may be used without the server. The 7-day remember TTL
        // and the cached expiry are checked first, then the entitlement cache for this user. With
        // no cached entitlement the session is dropped from memory but not from the store, so the
        // next online restore can try again.
        var nowUtc = UtcNow;
        if (saved.IsRememberedLoginExpired(nowUtc))
        {
            await SignOutWithReasonAsync(
                AuthRevocationReason.RememberedLoginExpired,
                "记住登录状态已超过 7 天有效期，请联网后重新输入密码登录。").ConfigureAwait(false);
            return AuthResult.Fail(AuthStatus.SessionExpired, "记住登录状态已超过 7 天有效期，请联网后重新输入密码登录。");
        }

        // Past the cached expiry, the session enters the renewal state with a synthetic expired
        // membership whose tier is fixed to beta here.
        if (saved.IsCachedMembershipExpired(nowUtc))
        {
            var expiredAt = saved.MembershipExpiresAtUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "之前";
            var expiredMsg = $"会员已于 {expiredAt} 到期，请联网兑换续期码或重新登录。";
            // Set so the renewal state still has a session to redeem against.
            CurrentSession = saved;
            await EnterExpiredRenewalStateAsync(
                new MembershipStatus
                {
                    State = "expired",
                    Tier = "beta",
                    ExpiresAt = saved.MembershipExpiresAtUtc,
                    ServerNow = nowUtc,
                    CheckedAtLocal = nowUtc.ToLocalTime()
                },
                expiredMsg,
                CancellationToken.None).ConfigureAwait(false);

            return AuthResult.Fail(AuthStatus.MembershipExpired, expiredMsg);
        }

        var cachedUserId = saved.User?.Id;
        if (!string.IsNullOrEmpty(cachedUserId))
        {
            // A null result means the cache has no usable entry for this user at nowUtc; the
            // validity rules belong to OfflineEntitlementCache.
            var cachedMembership = _entitlementCache.TryGetValidOfflineMembership(cachedUserId, nowUtc);
            if (cachedMembership != null)
            {
                CurrentSession = saved;
                CurrentMembership = cachedMembership;
                // Grace mode counts as authenticated; ScheduleExpiryTimer then also honours the
                // cache's grace deadline.
                IsOfflineGraceSession = true;
                SessionValidated = true;
                LastRevocationReason = AuthRevocationReason.None;
                LastAuthNotice = null;
                ScheduleExpiryTimer(cachedMembership);
                NotifyAuthState();
                return AuthResult.Ok("当前处于离线宽限模式，联网后将自动复核会员状态。", user: saved.User, session: saved, profile: CurrentProfile, membership: cachedMembership);
            }
        }

        IsOfflineGraceSession = false;
        SessionValidated = false;
        CurrentSession = null;
        CurrentMembership = null;
        LastRevocationReason = AuthRevocationReason.None;
        LastAuthNotice = null;
        NotifyAuthState();
        return AuthResult.Fail(AuthStatus.NetworkError, "网络不可用，暂未验证登录态。本地功能不受影响。");
    }

    private void ClearPendingRecoveryToken()
    {
        _pendingRecoveryEmail = null;
        _pendingRecoveryCode = null;
        _pendingRecoveryToken = null;
    }

    public async Task<AuthResult> RequestPasswordResetAsync(string email, CancellationToken ct = default)
    {
        if (!_config.IsConfigured)
        {
            return AuthResult.Fail(AuthStatus.NotConfigured, "账号服务尚未配置。");
        }

        // Any earlier pending recovery state is dropped before a new code is requested, even if
        // the request then fails.
        ClearPendingRecoveryToken();

        try
        {
            var payload = new { email = email.Trim() };
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/auth/v1/recover", payload, ct: ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                return MapError(resp.StatusCode, body);
            }

            return AuthResult.Ok("重置密码验证码已发送至 " + InviteCodeHelper.MaskEmail(email) + "，1 小时内有效。");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return AuthResult.Fail(AuthStatus.Timeout, "请求超时，请稍后重试。");
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is System.Net.Sockets.SocketException)
        {
            App.Log($"(auth) RequestPasswordReset network error: {ex.GetType().Name} - {ex.Message} (Inner: {ex.InnerException?.Message})");
            return AuthResult.Fail(AuthStatus.NetworkError, "网络连接失败，请检查网络设置。");
        }
        catch (Exception ex)
        {
            App.Log("(auth) RequestPasswordReset error: " + ex.GetType().Name + " - " + ex.Message);
            return AuthResult.Fail(AuthStatus.UnknownError, "发送重置邮件失败: " + ex.Message);
        }
    }

    public async Task<AuthResult> ConfirmPasswordResetAsync(string email, string code, string newPassword, CancellationToken ct = default)
    {
        // Verifies the recovery code by trying types recovery, magiclink and email in turn, uses
        // the returned session's token to set the new password, then activates membership like a
        // sign-in. Only the last attempt's error is reported.
        if (!_config.IsConfigured)
        {
            return AuthResult.Fail(AuthStatus.NotConfigured, "账号服务尚未配置。");
        }

        try
        {
            var cleanEmail = email.Trim();
            var cleanCode = code.Trim();

            var payload = new { type = "recovery", email = cleanEmail, token = cleanCode };
            string body;
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/auth/v1/verify", payload, ct: ct).ConfigureAwait(false);
            body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                // Fallback: Supabase SMTP may default to type="magiclink" or "email"
                var altPayload = new { type = "magiclink", email = cleanEmail, token = cleanCode };
                using var altResp1 = await SendWithFallbackAsync(HttpMethod.Post, "/auth/v1/verify", altPayload, ct: ct).ConfigureAwait(false);
                string altBody1 = await altResp1.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                if (!altResp1.IsSuccessStatusCode)
                {
                    // Second fallback alternative
                    var altPayload2 = new { type = "email", email = cleanEmail, token = cleanCode };
                    using var altResp2 = await SendWithFallbackAsync(HttpMethod.Post, "/auth/v1/verify", altPayload2, ct: ct).ConfigureAwait(false);
                    var altBody2 = await altResp2.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    if (!altResp2.IsSuccessStatusCode)
                    {
                        return MapError(altResp2.StatusCode, altBody2);
                    }
                    body = altBody2;
                }
                else
                {
                    body = altBody1;
                }
            }

            var session = JsonSerializer.Deserialize<SupabaseSession>(body, JsonOpts);
            if (session == null || string.IsNullOrEmpty(session.AccessToken))
            {
                return AuthResult.Fail(AuthStatus.UnknownError, "验证返回数据解析异常。");
            }

            // Instantly post new password using the returned recovery session access_token
            var updatePayload = new { password = newPassword };
            // retryOnTimeout false: a timed-out password update is not resent to the fallback.
            using var updateResp = await SendWithFallbackAsync(HttpMethod.Put, "/auth/v1/user", updatePayload, session.AccessToken, ct, retryOnTimeout: false).ConfigureAwait(false);
            var updateBody = await updateResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // If the update fails, the verified session is not adopted and CurrentSession is
            // unchanged.
            if (!updateResp.IsSuccessStatusCode)
            {
                return MapError(updateResp.StatusCode, updateBody);
            }

            return await ValidateAndActivateServerMembershipAsync(
                session,
                _keepSignedIn,
                "密码重置成功！旧会员绑定已同步延续。",
                "未检测到有效的会员记录，请联系管理员。",
                AuthStatus.NoReservation,
                ct).ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return AuthResult.Fail(AuthStatus.Timeout, "请求超时，请稍后重试。");
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is System.Net.Sockets.SocketException)
        {
            App.Log($"(auth) ConfirmPasswordReset network error: {ex.GetType().Name} - {ex.Message} (Inner: {ex.InnerException?.Message})");
            return AuthResult.Fail(AuthStatus.NetworkError, "网络连接失败，请检查网络设置。");
        }
        catch (Exception ex)
        {
            App.Log("(auth) ConfirmPasswordReset error: " + ex.GetType().Name + " - " + ex.Message);
            return AuthResult.Fail(AuthStatus.UnknownError, "重置失败: " + ex.Message);
        }
    }

    public async Task<AuthResult> UpdatePasswordAsync(string newPassword, CancellationToken ct = default)
    {
        // Needs a validated session. Only the 8-character length is checked locally; the server
        // applies its own rules, and success leaves local state untouched.
        if (!IsAuthenticated || CurrentSession == null)
        {
            return AuthResult.Fail(AuthStatus.InvalidCredentials, "用户未登录，无法修改密码。");
        }

        if (string.IsNullOrEmpty(newPassword) || newPassword.Length < 8)
        {
            return AuthResult.Fail(AuthStatus.WeakPassword, "密码长度至少需要 8 个字符。");
        }

        try
        {
            var payload = new { password = newPassword };
            using var resp = await SendWithFallbackAsync(HttpMethod.Put, "/auth/v1/user", payload, CurrentSession.AccessToken, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                return MapError(resp.StatusCode, body);
            }

            return AuthResult.Ok("密码修改成功。");
        }
        catch (Exception ex)
        {
            // Every exception, including network errors and timeouts, is reported as UnknownError
            // with its message.
            App.Log("(auth) UpdatePassword error: " + ex.GetType().Name + " - " + ex.Message);
            return AuthResult.Fail(AuthStatus.UnknownError, "修改密码失败: " + ex.Message);
        }
    }

    public async Task<AuthResult> UpdateNicknameAsync(string newNickname, CancellationToken ct = default)
    {
        // Writes the nickname in three places in order: auth user metadata, the profiles table as
        // an upsert, then the in-memory user. The metadata step retries once after a 401 and a
        // refresh, and its result does not stop the profile step.
        if (!IsAuthenticated || CurrentSession?.User == null)
        {
            return AuthResult.Fail(AuthStatus.InvalidCredentials, "用户未登录，无法修改资料。");
        }

        var cleanNickname = newNickname.Trim();
        if (string.IsNullOrEmpty(cleanNickname))
        {
            return AuthResult.Fail(AuthStatus.UnknownError, "昵称不能为空。");
        }

        // Captured before any refresh, which replaces CurrentSession.
        var userId = CurrentSession.User.Id;

        try
        {
            // 1. Update Supabase GoTrue user_metadata
            var metaPayload = new { data = new { nickname = cleanNickname } };
            var authResp = await SendWithFallbackAsync(HttpMethod.Put, "/auth/v1/user", metaPayload, CurrentSession.AccessToken, ct).ConfigureAwait(false);
            if (authResp.StatusCode == HttpStatusCode.Unauthorized && !string.IsNullOrEmpty(CurrentSession.RefreshToken))
            {
                var refreshRes = await RefreshSessionAsync(ct).ConfigureAwait(false);
                if (refreshRes.IsSuccess)
                {
                    authResp.Dispose();
                    // CurrentSession is now the refreshed session, so the retry carries the new
                    // token.
                    authResp = await SendWithFallbackAsync(HttpMethod.Put, "/auth/v1/user", metaPayload, CurrentSession.AccessToken, ct).ConfigureAwait(false);
                }
            }
            authResp.Dispose();

            // 2. Upsert Supabase public.profiles
            var profilePayload = new
            {
                id = userId,
                nickname = cleanNickname,
                email = CurrentSession.User.Email,
                updated_at = DateTimeOffset.UtcNow
            };

            // Prefer merge-duplicates makes this POST an upsert on the key, and
            // return=representation makes the server echo the stored row, which becomes
            // CurrentProfile.
            using var profileResp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/profiles", profilePayload, CurrentSession.AccessToken, ct, req =>
            {
                req.Headers.Add("Prefer", "resolution=merge-duplicates,return=representation");
            }).ConfigureAwait(false);

            if (!profileResp.IsSuccessStatusCode)
            {
                var errorBody = await profileResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                App.Log($"(auth) Profile update failed (HTTP {(int)profileResp.StatusCode}): {errorBody}");
                return MapError(profileResp.StatusCode, errorBody);
            }

            var respBody = await profileResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var profileList = JsonSerializer.Deserialize<List<UserProfile>>(respBody, JsonOpts);
            if (profileList != null && profileList.Count > 0)
            {
                CurrentProfile = profileList[0];
            }
            else
            {
                // An empty echo falls back to a profile built locally from the same values.
                CurrentProfile = new UserProfile
                {
                    Id = userId,
                    Nickname = cleanNickname,
                    Email = CurrentSession.User.Email,
                    UpdatedAt = DateTimeOffset.UtcNow
                };
            }

            // 3. Update active session
            CurrentSession.User.UserMetadata ??= new Dictionary<string, object?>();
            // Keeps the metadata on CurrentSession.User in step, so the new nickname is visible
            // without refetching the user.
            CurrentSession.User.UserMetadata["nickname"] = cleanNickname;

            NotifyAuthState();

            return AuthResult.Ok("昵称更新成功。", user: CurrentSession.User, session: CurrentSession, profile: CurrentProfile, membership: CurrentMembership);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return AuthResult.Fail(AuthStatus.Timeout, "请求超时，请稍后重试。");
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is System.Net.Sockets.SocketException)
        {
            App.Log($"(auth) UpdateNickname network error: {ex.GetType().Name} - {ex.Message} (Inner: {ex.InnerException?.Message})");
            return AuthResult.Fail(AuthStatus.NetworkError, "网络连接失败，请检查网络设置。");
        }
        catch (Exception ex)
        {
            App.Log("(auth) UpdateNickname error: " + ex.GetType().Name + " - " + ex.Message);
            return AuthResult.Fail(AuthStatus.UnknownError, "更新昵称失败: " + ex.Message);
        }
    }

    public async Task<MembershipStatus?> GetMembershipAsync(CancellationToken ct = default)
    {
        // Calls the get_my_membership RPC and, on success, stamps CheckedAtLocal and stores the
        // result as CurrentMembership as a side effect. A 401 triggers one refresh and one retry.
        // Any other failure or exception returns null, which the periodic check treats as offline
        // and activation treats as no membership.
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken))
        {
            return null;
        }

        try
        {
            // Empty JSON object body, since this RPC takes no arguments.
            var payload = new { };
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/get_my_membership", payload, CurrentSession.AccessToken, ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                if (resp.StatusCode == HttpStatusCode.Unauthorized && !string.IsNullOrEmpty(CurrentSession.RefreshToken))
                {
                    var refreshRes = await RefreshSessionAsync(ct).ConfigureAwait(false);
                    if (refreshRes.IsSuccess)
                    {
                        using var retryResp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/get_my_membership", payload, CurrentSession.AccessToken, ct).ConfigureAwait(false);
                        if (retryResp.IsSuccessStatusCode)
                        {
                            var retryBody = await retryResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                            var retryMembership = JsonSerializer.Deserialize<MembershipStatus>(retryBody, JsonOpts);
                            if (retryMembership != null)
                            {
                                // Records when this result was fetched by the local clock,
                                // alongside the server's own time, for the remaining-time
                                // calculation.
                                retryMembership.CheckedAtLocal = UtcNow.ToLocalTime();
                                CurrentMembership = retryMembership;
                                return retryMembership;
                            }
                        }
                    }
                }
                return null;
            }

            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var membership = JsonSerializer.Deserialize<MembershipStatus>(body, JsonOpts);
            if (membership != null)
            {
                membership.CheckedAtLocal = UtcNow.ToLocalTime();
                CurrentMembership = membership;
            }
            return membership;
        }
        catch (Exception ex)
        {
            App.Log("(auth) GetMembership error: " + ex.GetType().Name + " - " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 强制校验会员状态（关键操作前调用）。等同于 CheckMembershipPeriodicAsync，
    /// 但允许调用方在 await 后收到最终校验结果（如到期时 CurrentMembership 已更新）。
    /// </summary>
    public Task CheckMembershipNowAsync(CancellationToken ct = default)
    {
        // Returns at once, doing nothing, when another check already holds the lock, so awaiting
        // it does not guarantee a fresh server check.
        return CheckMembershipPeriodicAsync(ct);
    }

    /// <summary>
    /// Single entry point for background revalidation. One check runs at a time and admins are
    /// skipped. After the 7-day remember TTL, a server answer is applied (expired, suspended,
    /// inactive, device limit or refresh); with no answer, offline cutoffs apply in order: cached
    /// expiry, clock rollback, grace deadline.
    /// </summary>
    private async Task CheckMembershipPeriodicAsync(CancellationToken ct = default)
    {
        // Early fast return if disposed, not authenticated, or session is null
        if (_isDisposed || !IsAuthenticated || CurrentSession == null) return;

        // Concurrency/backoff locking: if there's already a network-bound membership check in flight
        // or the lock cannot be acquired, abort immediately (piggy-back request)
        if (!await _membershipCheckLock.WaitAsync(0, ct).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            try
            {
                // Checked again after taking the lock, since an earlier check may have signed out
                // in between.
                if (_isDisposed || !IsAuthenticated || CurrentSession == null) return;

                // The admin tier never expires locally, so there is nothing to check.
                if (string.Equals(CurrentMembership?.Tier, "admin", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                var nowUtc = UtcNow;
                // Snapshot taken before GetMembershipAsync, which may overwrite CurrentMembership
                // or, through a failed refresh and sign-out, clear it; the offline branch judges
                // against this last known value.
                var cachedMembershipBeforeCheck = CurrentMembership;

                // Only stored sessions are subject to the 7-day TTL in this check.
                if (HasStoredSession && CurrentSession.IsRememberedLoginExpired(nowUtc))
                {
                    App.Log("(auth) Remembered login exceeded 7-day TTL. Signing out.");
                    await SignOutWithReasonAsync(
                        AuthRevocationReason.RememberedLoginExpired,
                        "记住登录状态已超过 7 天有效期，请重新输入密码登录。").ConfigureAwait(false);
                    return;
                }

                var userIdForClock = CurrentSession.User?.Id;
                // Touching the monotonic clock on every check records the latest time seen. A
                // false result, a clock that went backwards, is acted on only when the server is
                // unreachable. Without a user id the check counts as passed.
                var clockOk = string.IsNullOrEmpty(userIdForClock)
                              || _entitlementCache.TouchAndValidateMonotonicClock(userIdForClock, nowUtc);

                var membership = await GetMembershipAsync(ct).ConfigureAwait(false);
                if (membership != null)
                {
                    // Only a real server answer updates the last-online time used by
                    // OnNetworkChanged.
                    _lastOnlineCheckUtc = nowUtc;
                    // Expired either by state or by an active record whose skew-adjusted remaining
                    // time has run out; remaining -2 min counts as expired, and exactly zero does
                    // too.
                    if (string.Equals(membership.State, "expired", StringComparison.OrdinalIgnoreCase)
                        || (membership.IsActive && membership.ExpiresAt != null && GetRemainingAtUtc(membership, nowUtc) <= TimeSpan.Zero))
                    {
                        App.Log("(auth) Periodic check found membership expired. Locking desktop shell for renewal.");
                        await EnterExpiredRenewalStateAsync(
                            membership,
                            $"会员已于 {membership.GetLocalExpiryTime()?.ToString("yyyy-MM-dd HH:mm") ?? "之前"} 到期，请兑换续期码或切换账号。",
                            CancellationToken.None).ConfigureAwait(false);
                    }
                    else if (string.Equals(membership.State, "suspended", StringComparison.OrdinalIgnoreCase))
                    {
                        App.Log("(auth) Periodic check found membership suspended. Signing out.");
                        await SignOutWithReasonAsync(
                            AuthRevocationReason.MembershipSuspended,
                            "账号已被管理员暂停，如需恢复请联系管理员。").ConfigureAwait(false);
                    }
                    else if (!membership.IsActive)
                    {
                        App.Log($"(auth) Periodic check found inactive membership state: {membership.State}. Signing out.");
                        await SignOutWithReasonAsync(
                            AuthRevocationReason.NoMembership,
                            "未检测到有效的会员记录，请重新登录。").ConfigureAwait(false);
                    }
                    else
                    {
                        // Device binding is rechecked on every successful check, so a device
                        // unbound elsewhere is signed out at the next check; a null result or
                        // other errors are ignored.
                        var deviceVerifyResult = await RegisterCurrentDeviceAsync(3, ct).ConfigureAwait(false);
                        if (deviceVerifyResult != null && !deviceVerifyResult.Ok)
                        {
                            var isLimitExceeded = string.Equals(deviceVerifyResult.Error, "device_limit_exceeded", StringComparison.OrdinalIgnoreCase);
                            if (isLimitExceeded)
                            {
                                var limitMessage = $"当前账号已绑定 {deviceVerifyResult.DeviceCount}/{deviceVerifyResult.MaxDevices} 台设备，已达上限或已被解绑。请重新登录验证。";
                                App.Log("(auth) Periodic device verification failed: device_limit_exceeded.");
                                await SignOutWithReasonAsync(
                                    AuthRevocationReason.DeviceLimitExceeded,
                                    limitMessage).ConfigureAwait(false);
                                return;
                            }
                        }

                        // Listeners are notified only when leaving offline grace; routine
                        // refreshes of an unchanged active membership raise no event.
                        var offlineGraceWasActive = IsOfflineGraceSession;
                        IsOfflineGraceSession = false;
                        CurrentMembership = membership;
                        // Session expiry, store and entitlement cache are refreshed, so a later
                        // offline restore uses the latest server expiry.
                        CurrentSession.MembershipExpiresAtUtc = ComputeNormalizedExpiryUtc(membership, nowUtc);
                        if (HasStoredSession)
                        {
                            await _sessionStore.SaveSessionAsync(CurrentSession, ct).ConfigureAwait(false);
                        }
                        if (!string.IsNullOrEmpty(userIdForClock))
                        {
                            _entitlementCache.Save(userIdForClock, membership, nowUtc);
                        }
                        ScheduleExpiryTimer(membership);
                        if (offlineGraceWasActive)
                        {
                            NotifyAuthState();
                        }
                    }
                }
                else if (IsAuthenticated && CurrentSession != null)
                {
                    // Offline branch, using the pre-check snapshot and falling back to the current
                    // value. If none of the three cutoffs applies, the session stays as it is
                    // until the next check.
                    var expiredHardCutoff = cachedMembershipBeforeCheck ?? CurrentMembership;
                    // The hard cutoff from the last known expiry wins over the clock and grace
                    // checks.
                    if (expiredHardCutoff?.ExpiresAt != null
                        && GetRemainingAtUtc(expiredHardCutoff, nowUtc) <= TimeSpan.Zero)
                    {
                        var expiryText = expiredHardCutoff.GetLocalExpiryTime()?.ToString("yyyy-MM-dd HH:mm") ?? "之前";
                        App.Log("(auth) Local hard-expiry cutoff reached while offline. Locking desktop shell.");
                        // A copy is passed rather than the snapshot, because
                        // EnterExpiredRenewalStateAsync sets State on the object it receives.
                        await EnterExpiredRenewalStateAsync(
                            new MembershipStatus
                            {
                                State = "expired",
                                Tier = expiredHardCutoff.Tier,
                                StartsAt = expiredHardCutoff.StartsAt,
                                ExpiresAt = expiredHardCutoff.ExpiresAt,
                                ServerNow = expiredHardCutoff.ServerNow ?? nowUtc,
                                CheckedAtLocal = expiredHardCutoff.CheckedAtLocal
                            },
                            $"会员已于 {expiryText} 到期，请联网兑换续期码或重新登录。",
                            CancellationToken.None).ConfigureAwait(false);
                    }
                    else if (!clockOk)
                    {
                        // A clock rollback is acted on only in this offline branch.
                        App.Log("(auth) Monotonic clock rollback detected while offline. Signing out.");
                        await SignOutWithReasonAsync(
                            AuthRevocationReason.ClockTampered,
                            "检测到系统时间异常，请校准系统时间并联网重新登录。").ConfigureAwait(false);
                    }
                    else if (!string.IsNullOrEmpty(userIdForClock)
                             && _entitlementCache.GetOfflineGraceDeadlineUtc(userIdForClock) is { } graceDeadline
                             && nowUtc >= graceDeadline)
                    {
                        // The grace deadline comes from the entitlement cache; reaching it exactly
                        // counts as expired.
                        App.Log("(auth) Offline grace window expired. Signing out.");
                        await SignOutWithReasonAsync(
                            AuthRevocationReason.OfflineGraceExpired,
                            "离线使用已超过宽限时长，请联网重新验证会员资格。").ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the check body are logged and swallowed, so timer and event
                // callbacks do not receive them.
                App.Log("(auth) Periodic membership check error: " + ex.Message);
            }
        }
        finally
        {
            // Release is wrapped because Dispose may have disposed the semaphore while a check was
            // still running.
            try { _membershipCheckLock.Release(); } catch { }
        }
    }

    private void ScheduleExpiryTimer(MembershipStatus? membership)
    {
        // The previous timer is dropped first, so calling with null, no expiry or the admin tier
        // cancels any pending expiry check.
        _expiryTimer?.Dispose();
        _expiryTimer = null;

        if (_isDisposed || membership == null || membership.ExpiresAt == null) return;
        if (string.Equals(membership.Tier, "admin", StringComparison.OrdinalIgnoreCase)) return;

        var nowUtc = UtcNow;
        // The delay is the smallest of three deadlines: membership remaining time, the offline
        // grace deadline (grace mode only) and the 7-day remember TTL (stored sessions only).
        // Example: 10 days of membership left and remembered 5 days ago gives a delay of 2 days.
        var remaining = GetRemainingAtUtc(membership, nowUtc);

        // 离线宽限触顶时也比会员本身更早到期。
        if (IsOfflineGraceSession && !string.IsNullOrEmpty(CurrentSession?.User?.Id))
        {
            var cacheDeadline = _entitlementCache.GetOfflineGraceDeadlineUtc(CurrentSession.User.Id);
            if (cacheDeadline.HasValue)
            {
                var untilCacheDeadline = cacheDeadline.Value - nowUtc;
                if (untilCacheDeadline < remaining)
                {
                    remaining = untilCacheDeadline;
                }
            }
        }

        // «记住登录状态 7 天 TTL» → remember login watchdog。
        // 不管会员在多远的到期点，护栏必须按 7 天内到点收登出，
        // 否则离线设备可能长期存活至会员自然到期，违反 TTL 语义。
        if (HasStoredSession && CurrentSession?.RememberedAtUtc is { } rememberedAt)
        {
            var untilRememberExpiry = rememberedAt.AddDays(7) - nowUtc;
            if (untilRememberExpiry < remaining)
            {
                remaining = untilRememberExpiry;
            }
        }

        // A non-positive delay runs the expiry handling at once instead of arming a timer.
        if (remaining <= TimeSpan.Zero)
        {
            // Membership has ALREADY expired. Immediately enforce standard expiry handling.
            _ = HandleExpiryAsync();
            return;
        }

        // 安全上限：24 天（小于系统计时器上限 ~49.7 天）。
        var maxInterval = TimeSpan.FromDays(24);
        // Long waits are capped at 24 days: 60 days remaining fires first at day 24. The handler
        // does not reschedule by itself; a successful check calls ScheduleExpiryTimer again with
        // the new remaining time.
        var actualInterval = remaining > maxInterval ? maxInterval : remaining;

        _expiryTimer = new System.Threading.Timer(async _ => await HandleExpiryAsync().ConfigureAwait(false), null, actualInterval, System.Threading.Timeout.InfiniteTimeSpan);
    }

    private async Task HandleExpiryAsync()
    {
        // Expiry is not enforced here directly; the full check decides from the server or from the
        // offline cutoffs.
        if (_isDisposed || !IsAuthenticated) return;
        await CheckMembershipPeriodicAsync().ConfigureAwait(false);
    }

    private async Task FetchProfileAsync(string? userId, CancellationToken ct = default)
    {
        // Loads the profile row into CurrentProfile. If no row comes back, a profile is built from
        // the session user's email and nickname. On an exception an existing profile is kept and
        // one is built only if none exists.
        if (string.IsNullOrEmpty(userId) || CurrentSession == null)
        {
            return;
        }

        try
        {
            // PostgREST query selecting all columns of the row whose id equals the user id.
            var url = $"/rest/v1/profiles?id=eq.{userId}&select=*";
            using var resp = await SendWithFallbackAsync(HttpMethod.Get, url, null, CurrentSession.AccessToken, ct).ConfigureAwait(false);

            if (resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var profiles = JsonSerializer.Deserialize<List<UserProfile>>(body, JsonOpts);
                if (profiles != null && profiles.Count > 0)
                {
                    CurrentProfile = profiles[0];
                    return;
                }
            }

            // Fallback to user_metadata
            CurrentProfile = new UserProfile
            {
                Id = userId,
                Email = CurrentSession.User?.Email,
                Nickname = CurrentSession.User?.DisplayNickname
            };
        }
        catch (Exception ex)
        {
            App.Log("(auth) FetchProfile error: " + ex.GetType().Name + " - " + ex.Message);
            if (CurrentProfile == null)
            {
                CurrentProfile = new UserProfile
                {
                    Id = userId,
                    Email = CurrentSession.User?.Email,
                    Nickname = CurrentSession.User?.DisplayNickname
                };
            }
        }
    }

    public async Task<bool> CheckIsAdminAsync(CancellationToken ct = default)
    {
        // Any failure, non-success status or body that is not a bare true or false counts as not
        // admin.
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken))
        {
            return false;
        }

        try
        {
            var payload = new { };
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/admin_check_is_admin", payload, CurrentSession.AccessToken, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                App.Log($"(auth-admin) CheckIsAdmin failed HTTP {(int)resp.StatusCode}: {body}");
                return false;
            }

            // The RPC's scalar result arrives as bare JSON true or false, which bool.TryParse
            // accepts after trimming.
            if (bool.TryParse(body.Trim(), out var isAdmin))
            {
                return isAdmin;
            }

            return false;
        }
        catch (Exception ex)
        {
            App.Log("(auth-admin) CheckIsAdmin error: " + ex.Message);
            return false;
        }
    }

    public async Task<AdminStatsResult?> AdminGetStatsAsync(CancellationToken ct = default)
    {
        // Returns null when signed out or on any failure; the reason is only logged.
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken))
        {
            return null;
        }

        try
        {
            var payload = new { };
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/admin_query_stats", payload, CurrentSession.AccessToken, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                App.Log($"(auth-admin) AdminGetStats failed HTTP {(int)resp.StatusCode}: {body}");
                return null;
            }

            AdminStatsResult? result;
            // Accepts both shapes the response may take: an array, from which the first element is
            // taken, or a single object.
            if (body.TrimStart().StartsWith("["))
            {
                var list = JsonSerializer.Deserialize<List<AdminStatsResult>>(body, JsonOpts);
                result = list?.FirstOrDefault();
            }
            else
            {
                result = JsonSerializer.Deserialize<AdminStatsResult>(body, JsonOpts);
            }

            if (result == null)
            {
                App.Log($"(auth-admin) AdminGetStats returned empty payload: {body}");
            }

            return result;
        }
        catch (Exception ex)
        {
            App.Log("(auth-admin) AdminGetStats error: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Day-only overload; passes zero minutes to the full version.
    /// </summary>
    public async Task<List<AdminGeneratedCode>> AdminGenerateCodesAsync(
        int count,
        int durationDays,
        string? batchLabel = null,
        CancellationToken ct = default)
        => await AdminGenerateCodesAsync(count, durationDays, 0, batchLabel, ct).ConfigureAwait(false);

    public async Task<List<AdminGeneratedCode>> AdminGenerateCodesAsync(
        int count,
        int durationDays,
        int durationMinutes,
        string? batchLabel = null,
        CancellationToken ct = default)
    {
        // Always returns a list, empty on failure. LastAdminError is reset on each call and set on
        // validation, HTTP or exception failures, but not when signed out.
        var resultList = new List<AdminGeneratedCode>();
        LastAdminError = null;
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken))
        {
            return resultList;
        }

        // NormalizeDuration combines days and minutes; the normalized days replace the input, and
        // the request is refused only when both parts come out zero.
        var (normDays, normMinutes) = MembershipTimeHelper.NormalizeDuration(durationDays, 0, durationMinutes);
        durationDays = normDays;
        if (durationDays == 0 && normMinutes == 0)
        {
            LastAdminError = "会员有效时长必须大于 0。";
            return resultList;
        }

        try
        {
            var normalizedLabel = string.IsNullOrWhiteSpace(batchLabel) ? null : batchLabel.Trim();
            // 分钟数大于 0 时调用带 p_duration_minutes 的重载（必须包含 p_batch_label，否则 PostgREST 会按命名参数匹配失败）。
            object payload = normMinutes <= 0
                ? new { p_count = count, p_duration_days = durationDays, p_batch_label = normalizedLabel }
                : new { p_count = count, p_duration_days = durationDays, p_duration_minutes = normMinutes, p_batch_label = normalizedLabel };

            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/admin_generate_codes", payload, CurrentSession.AccessToken, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                App.Log($"(auth-admin) AdminGenerateCodes failed HTTP {(int)resp.StatusCode}: {body}");
                // 旧版数据库未升级（不存在 p_duration_minutes）时，给出明确迁移提示而不是含糊的"生成失败"。
                LastAdminError = normMinutes > 0 && (
                    resp.StatusCode == HttpStatusCode.NotFound
                    || body.Contains("PGRST202", StringComparison.OrdinalIgnoreCase)
                    || body.Contains("p_duration_minutes", StringComparison.OrdinalIgnoreCase))
                    ? "云端数据库尚未执行小时/分钟迁移脚本（20261123140000_invite_code_minutes_duration.sql），请先在 Supabase SQL Editor 运行该迁移。"
                    : $"生成失败（HTTP {(int)resp.StatusCode}），请确认当前账号拥有管理员权限。";
                return resultList;
            }

            var results = JsonSerializer.Deserialize<List<AdminGeneratedCode>>(body, JsonOpts);
            // A null deserialization yields the empty list.
            return results ?? resultList;
        }
        catch (Exception ex)
        {
            App.Log("(auth-admin) AdminGenerateCodes error: " + ex.Message);
            LastAdminError = "生成失败：" + ex.Message;
            return resultList;
        }
    }

    public async Task<List<AdminCodeItem>> AdminListCodesAsync(
        int limit = 100,
        int offset = 0,
        CancellationToken ct = default)
    {
        var list = new List<AdminCodeItem>();
        // Pages codes by limit and offset. Every returned item gets the same local timestamp
        // recording when this list was fetched.
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken))
        {
            return list;
        }

        try
        {
            var payload = new { p_limit = limit, p_offset = offset };
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/admin_list_codes", payload, CurrentSession.AccessToken, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                App.Log($"(auth-admin) AdminListCodes failed HTTP {(int)resp.StatusCode}: {body}");
                return list;
            }

            var result = JsonSerializer.Deserialize<List<AdminCodeItem>>(body, JsonOpts);
            if (result != null)
            {
                var now = DateTimeOffset.Now;
                foreach (var item in result)
                {
                    item.CheckedAtLocal = now;
                }
                return result;
            }

            return list;
        }
        catch (Exception ex)
        {
            App.Log("(auth-admin) AdminListCodes error: " + ex.Message);
            return list;
        }
    }

    public async Task<bool> AdminDisableCodeAsync(
        string hint,
        string reason = "管理员后台作废",
        CancellationToken ct = default)
    {
        // Disables the code matching the hint; true only when the RPC succeeds and its body is a
        // literal true.
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken))
        {
            return false;
        }

        try
        {
            var payload = new { p_code_hint = hint.Trim(), p_reason = reason };
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/admin_disable_code_by_hint", payload, CurrentSession.AccessToken, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                App.Log($"(auth-admin) AdminDisableCode failed HTTP {(int)resp.StatusCode}: {body}");
                return false;
            }

            if (bool.TryParse(body.Trim(), out var success))
            {
                return success;
            }

            return false;
        }
        catch (Exception ex)
        {
            App.Log("(auth-admin) AdminDisableCode error: " + ex.Message);
            return false;
        }
    }

    public async Task<bool> AdminUpdateCodeDurationAsync(string hint, int newDuration, CancellationToken ct = default)
    {
        // Same contract as AdminDisableCodeAsync: false when signed out, on any error, or for any
        // body other than true.
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken))
        {
            return false;
        }

        try
        {
            var payload = new { p_code_hint = hint.Trim(), p_new_duration = newDuration };
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/admin_update_code_duration", payload, CurrentSession.AccessToken, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                App.Log($"(auth-admin) AdminUpdateCodeDuration failed HTTP {(int)resp.StatusCode}: {body}");
                return false;
            }

            if (bool.TryParse(body.Trim(), out var success))
            {
                return success;
            }

            return false;
        }
        catch (Exception ex)
        {
            App.Log("(auth-admin) AdminUpdateCodeDuration error: " + ex.Message);
            return false;
        }
    }

    public async Task<bool> AdminExtendCodeOrUserAsync(string hint, int addedDays, CancellationToken ct = default)
    {
        // Success needs a JSON object with ok set to true. A missing ok gives false; a non-object
        // body or a non-boolean ok throws and ends in the catch, also returning false.
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken))
        {
            return false;
        }

        try
        {
            var payload = new { p_hint = hint.Trim(), p_added_days = addedDays };
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/admin_extend_code_or_user", payload, CurrentSession.AccessToken, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                App.Log($"(auth-admin) AdminExtendCodeOrUser failed HTTP {(int)resp.StatusCode}: {body}");
                return false;
            }

            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("ok", out var okEl) && okEl.GetBoolean();
        }
        catch (Exception ex)
        {
            App.Log("(auth-admin) AdminExtendCodeOrUser error: " + ex.Message);
            return false;
        }
    }

    public async Task<bool> AdminGrantMembershipByEmailAsync(string email, int durationDays, string note = "管理员后台赠送", CancellationToken ct = default)
    {
        // Any 2xx counts as success and the body is not read; failures are only logged.
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken))
        {
            return false;
        }

        try
        {
            var payload = new { p_email = email.Trim(), p_duration_days = durationDays, p_note = note };
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/admin_grant_membership_by_email", payload, CurrentSession.AccessToken, ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                App.Log($"(auth-admin) AdminGrantMembership failed HTTP {(int)resp.StatusCode}: {body}");
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            App.Log("(auth-admin) AdminGrantMembership error: " + ex.Message);
            return false;
        }
    }

    public MembershipStatus? GetOfflineGraceMembership()
    {
        // Queries the entitlement cache for the current user without the time argument the other
        // calls pass, and changes no state.
        var userId = CurrentSession?.User?.Id;
        if (string.IsNullOrEmpty(userId))
        {
            return null;
        }
        return _entitlementCache.TryGetValidOfflineMembership(userId);
    }

    public async Task<DeviceVerifyResult?> RegisterCurrentDeviceAsync(int maxDevices = 3, CancellationToken ct = default)
    {
        // Registers or verifies this machine against the account's device limit. Returns null when
        // signed out, on non-success statuses other than 404, or on any exception; every caller
        // here treats null as allowed.
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken)) return null;

        try
        {
            var devInfo = DeviceIdentityService.Current;
            var payload = new
            {
                p_device_id = devInfo.DeviceId,
                p_device_name = devInfo.DeviceName,
                p_os_version = devInfo.OsVersion,
                p_max_devices = maxDevices
            };

            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/register_or_verify_device", payload, CurrentSession.AccessToken, ct).ConfigureAwait(false);
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // Older remote database might not have this RPC deployed, gracefully fallback to allow login
                return new DeviceVerifyResult { Ok = true, DeviceCount = 1, MaxDevices = maxDevices };
            }

            if (!resp.IsSuccessStatusCode) return null;

            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return JsonSerializer.Deserialize<DeviceVerifyResult>(body, JsonOpts);
        }
        catch
        {
            return null;
        }
    }

    public async Task<List<BoundDeviceInfo>> ListMyDevicesAsync(CancellationToken ct = default)
    {
        // Returns an empty list for every failure, so an empty result cannot be told apart from an
        // error.
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken))
        {
            return new List<BoundDeviceInfo>();
        }

        try
        {
            var payload = new { };
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/list_my_devices", payload, CurrentSession.AccessToken, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return new List<BoundDeviceInfo>();

            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return JsonSerializer.Deserialize<List<BoundDeviceInfo>>(body, JsonOpts) ?? new List<BoundDeviceInfo>();
        }
        catch
        {
            return new List<BoundDeviceInfo>();
        }
    }

    public async Task<bool> RevokeDeviceAsync(string deviceId, CancellationToken ct = default)
    {
        // Blank device ids are refused locally; the result is true only for a literal true body.
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken) || string.IsNullOrWhiteSpace(deviceId))
        {
            return false;
        }

        try
        {
            var payload = new { p_device_id = deviceId.Trim() };
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/revoke_user_device", payload, CurrentSession.AccessToken, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return false;

            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return bool.TryParse(body.Trim(), out var ok) && ok;
        }
        catch
        {
            return false;
        }
    }

    public async Task<RedeemCodeResult> RedeemCodeAsync(string code, CancellationToken ct = default)
    {
        // Only CurrentSession is required, so redemption works from the expired-renewal state. On
        // success it reloads membership and, if active, revalidates like an activation: restarts
        // the remember clock, persists when keep-signed-in is set, saves the cache, re-arms the
        // timer and re-registers the device.
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken))
        {
            return new RedeemCodeResult { Ok = false, Message = "请先登录后再兑换会员码。" };
        }

        if (string.IsNullOrWhiteSpace(code))
        {
            return new RedeemCodeResult { Ok = false, Message = "请输入有效的会员码。" };
        }

        try
        {
            var payload = new { p_code = code.Trim() };
            // Not in a using statement because the response may be replaced after a refresh; the
            // using block below disposes whichever one remains.
            var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/redeem_membership_code", payload, CurrentSession.AccessToken, ct).ConfigureAwait(false);

            if (resp.StatusCode == HttpStatusCode.Unauthorized && !string.IsNullOrEmpty(CurrentSession.RefreshToken))
            {
                var refreshRes = await RefreshSessionAsync(ct).ConfigureAwait(false);
                if (refreshRes.IsSuccess && CurrentSession != null)
                {
                    resp.Dispose();
                    resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/redeem_membership_code", payload, CurrentSession.AccessToken, ct).ConfigureAwait(false);
                }
            }

            using (resp)
            {
                if (!resp.IsSuccessStatusCode)
                {
                    var errBody = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    App.Log($"(auth) RedeemCode failed HTTP {(int)resp.StatusCode}: {errBody}");
                    return new RedeemCodeResult { Ok = false, Message = $"兑换请求失败（HTTP {(int)resp.StatusCode}），请稍后重试。" };
                }

                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var res = JsonSerializer.Deserialize<RedeemCodeResult>(body, JsonOpts) ?? new RedeemCodeResult { Ok = false, Message = "无法解析兑换结果。" };

                // The server's result is returned even if the membership reload fails or is
                // inactive; listeners are notified either way.
                if (res.Ok)
                {
                    var updated = await GetMembershipAsync(ct).ConfigureAwait(false);
                    if (updated != null && updated.IsActive && CurrentSession != null)
                    {
                        var nowUtc = UtcNow;
                        CurrentMembership = updated;
                        SessionValidated = true;
                        IsOfflineGraceSession = false;
                        LastRevocationReason = AuthRevocationReason.None;
                        LastAuthNotice = null;
                        _lastOnlineCheckUtc = nowUtc;

                        // 续期成功：把"记住登录 7 天"窗口重新起算，避免兑换完会员
                        // 却因为旧 RememberedAtUtc 不变，仍在 7 天后被 TTL watchdog 踢出。
                        CurrentSession.RememberedAtUtc = nowUtc;
                        CurrentSession.MembershipExpiresAtUtc = ComputeNormalizedExpiryUtc(updated, nowUtc);

                        if (_keepSignedIn)
                        {
                            await _sessionStore.SaveSessionAsync(CurrentSession, ct).ConfigureAwait(false);
                            // HasStoredSession turns true again, putting the session back under
                            // the TTL watchdog.
                            HasStoredSession = true;
                        }
                        if (!string.IsNullOrEmpty(CurrentSession.User?.Id))
                        {
                            _entitlementCache.Save(CurrentSession.User.Id, updated, nowUtc);
                        }

                        ScheduleExpiryTimer(updated);
                        // Fire-and-forget with no cancellation token; its outcome, including a
                        // device-limit refusal, is ignored here.
                        _ = RegisterCurrentDeviceAsync();
                    }
                    NotifyAuthState();
                }
                return res;
            }
        }
        catch (Exception ex)
        {
            // Network failures and timeouts are reported only through Message, with no separate
            // status.
            return new RedeemCodeResult { Ok = false, Message = "兑换失败：" + ex.Message };
        }
    }

    public void Dispose()
    {
        // Calling this more than once does nothing after the first time. The flag is set first so
        // in-flight timer callbacks and event handlers stop early.
        if (_isDisposed) return;
        _isDisposed = true;

        _periodicCheckTimer?.Dispose();
        _expiryTimer?.Dispose();
        // Cleared under the same lock ScheduleDelayedMembershipCheck uses, so no new delayed timer
        // can appear afterwards.
        lock (_reconnectTimerLock)
        {
            _delayedReconnectTimer?.Dispose();
            _delayedReconnectTimer = null;
        }
        _membershipCheckLock.Dispose();
        try
        {
            Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        }
        catch
        {
            // Ignored
        }

        try
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
        }
        catch
        {
            // Ignored
        }

        // Only clients created by this instance are disposed; injected clients stay with whoever
        // supplied them.
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
        if (_ownsDirectHttpClient)
        {
            _directHttpClient?.Dispose();
        }
    }
}
