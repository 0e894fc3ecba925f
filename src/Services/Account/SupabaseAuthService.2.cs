/*
 * Wraps a Supabase project's Auth (GoTrue) and PostgREST endpoints in one service that signs users
 * up and in, restores and refreshes persisted sessions, and checks membership, admin rights and
 * bound devices. Every request passes through SendWithFallbackAsync, which picks the primary or
 * fallback base URL, and then SendDirectAwareAsync, which picks the proxied or direct HttpClient;
 * both remember what worked in volatile fields that network changes reset. Sign-in style flows set
 * CurrentSession first, then load membership, admin flag and profile concurrently, and only mark
 * SessionValidated and raise AuthStateChanged when an active or admin entitlement results. Two
 * timers, a resume hook and SignOutAsync keep that state in step with the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace SydaFen.Services.Account;

/// <summary>
/// HTTP client wrapper for Supabase GoTrue (Auth) and Supabase PostgREST interfaces.
/// </summary>
public sealed partial class SupabaseAuthService : ISupabaseAuthService, IDisposable
{
    /// <summary>
    /// Supplies the primary and fallback URLs, the anon key sent as apikey on every request, the
    /// timeout, and IsConfigured, which most public methods check before any network call.
    /// </summary>
    private readonly SupabaseConfig _config;
    /// <summary>
    /// Persists the session between runs; written only when the user chose to stay signed in, and
    /// cleared by SignOutAsync and by restore failures that the server confirms.
    /// </summary>
    private readonly ISecureSessionStore _sessionStore;
    /// <summary>
    /// Per-user membership snapshot saved after each validated sign-in, restore or redemption;
    /// GetOfflineGraceMembership reads it and SignOutAsync clears it.
    /// </summary>
    private readonly OfflineEntitlementCache _entitlementCache;

    /// <summary>
    /// Default client that follows the system proxy; it is never null, because one is created here
    /// whenever the caller passes none.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Proxy-free client used to bypass the proxy; it is null when a caller supplies the default
    /// client but not this one, which turns off both the bypass and endpoint fallback.
    /// </summary>
    private readonly HttpClient _directHttpClient;
    /// <summary>
    /// These flags decide what Dispose releases: only clients this instance created are disposed,
    /// injected ones stay with the caller.
    /// </summary>
    private readonly bool _ownsHttpClient;
    private readonly bool _ownsDirectHttpClient;

    /// <summary>
    /// Base URL the next request starts from; SendWithFallbackAsync switches it to the fallback
    /// after a fallback success and OnNetworkChanged switches it back. Volatile because timer,
    /// network-event and request threads all read or write it.
    /// </summary>
    private volatile string _activeBaseUrl;
    /// <summary>
    /// Empty when no fallback is configured, which disables the second attempt in
    /// SendWithFallbackAsync.
    /// </summary>
    private readonly string _fallbackBaseUrl;
    /// <summary>
    /// Set once the proxied client throws a proxy-like failure; while true every request goes
    /// straight to the direct client until a network change clears it.
    /// </summary>
    private volatile bool _preferDirect;

    /// <summary>
    /// Hourly membership check created in the constructor and disposed only in Dispose.
    /// </summary>
    private Timer? _periodicCheckTimer;
    /// <summary>
    /// One-shot timer for the membership expiry moment, replaced by each ScheduleExpiryTimer call
    /// and dropped by SignOutAsync.
    /// </summary>
    private Timer? _expiryTimer;
    /// <summary>
    /// Makes Dispose run its cleanup at most once.
    /// </summary>
    private bool _isDisposed;

    /// <summary>Current Supabase configuration.</summary>
    public SupabaseConfig Config => _config;

    /// <summary>Current active session.</summary>
    public SupabaseSession? CurrentSession { get; private set; }

    /// <summary>Current profile data (nickname etc.).</summary>
    public UserProfile? CurrentProfile { get; private set; }

    /// <summary>Current membership state.</summary>
    public MembershipStatus? CurrentMembership { get; private set; }

    /// <summary>True when there is a cached refresh token on disk.</summary>
    public bool HasStoredSession { get; private set; }

    /// <summary>True when profile/membership checks completed against the cloud after restore.</summary>
    public bool SessionValidated { get; private set; }

    /// <summary>True whenever a valid active session exists.</summary>
    public bool IsAuthenticated => SessionValidated && CurrentSession != null &&
                                   !string.IsNullOrEmpty(CurrentSession.AccessToken);

    /// <summary>Event raised when authentication or session state changes.</summary>
    public event EventHandler<AuthStateChangedEventArgs>? AuthStateChanged;

    /// <summary>
    /// Passes no direct client, so a caller that injects httpClient here gets neither the proxy
    /// bypass nor endpoint fallback; with no arguments both clients are created internally.
    /// </summary>
    public SupabaseAuthService(
        SupabaseConfig? config = null,
        ISecureSessionStore? sessionStore = null,
        HttpClient? httpClient = null,
        OfflineEntitlementCache? entitlementCache = null)
        : this(config, sessionStore, httpClient, directHttpClient: null, entitlementCache)
    {
    }

    /// <summary>
    /// Remembered from the last SignInAsync call; SignUpAsync and VerifySignupCodeAsync read it to
    /// decide whether their new session is written to the store. It starts true.
    /// </summary>
    private bool _keepSignedIn = true;

    /// <summary>
    /// Only assigns state, starts the hourly timer and subscribes to system events; no network
    /// request is made until a public method is called.
    /// </summary>
    internal SupabaseAuthService(
        SupabaseConfig? config,
        ISecureSessionStore? sessionStore,
        HttpClient? httpClient,
        HttpClient? directHttpClient,
        OfflineEntitlementCache? entitlementCache = null)
    {
        // Loads configuration itself when none is injected.
        _config = config ?? SupabaseConfig.Load();
        // Trailing slashes are trimmed so CreateRequest can join paths with exactly one slash;
        // OnNetworkChanged restores this same trimmed value.
        _activeBaseUrl = _config.Url.TrimEnd('/');
        _fallbackBaseUrl = string.IsNullOrWhiteSpace(_config.FallbackUrl)
            ? string.Empty
            : _config.FallbackUrl.TrimEnd('/');
        // Defaults to DpapiSessionStore and a fresh OfflineEntitlementCache when none is injected.
        _sessionStore = sessionStore ?? new DpapiSessionStore();
        _entitlementCache = entitlementCache ?? new OfflineEntitlementCache();

        // Whole-request timeout with a 5 second floor, while CreateHandler clamps the connect
        // timeout to 3 to 6 seconds. For TimeoutSeconds = 2 this gives a 5 second request timeout
        // and a 3 second connect timeout; for 30 it gives 30 and 6.
        var timeout = TimeSpan.FromSeconds(Math.Max(5, _config.TimeoutSeconds));

        // HTTP handler with a bounded connection lifetime and HTTP/2 keep-alive pings.
        // UseProxy toggles the system proxy; PooledConnectionLifetime forces reconnection after proxy
        // tunnel restarts.
        SocketsHttpHandler CreateHandler(bool useProxy) => new()
        {
            UseProxy = useProxy,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(60),
            ConnectTimeout = TimeSpan.FromSeconds(Math.Min(6, Math.Max(3, _config.TimeoutSeconds))),
            KeepAlivePingDelay = TimeSpan.FromSeconds(30),
            KeepAlivePingTimeout = TimeSpan.FromSeconds(5),
            KeepAlivePingPolicy = HttpKeepAlivePingPolicy.WithActiveRequests,
            EnableMultipleHttp2Connections = true
        };

        // An injected client is used as is; otherwise a proxy-following client with the computed
        // timeout is created here and owned.
        _ownsHttpClient = httpClient == null;
        _httpClient = httpClient ?? (_ownsHttpClient
            ? new HttpClient(CreateHandler(useProxy: true)) { Timeout = timeout }
            : null!);

        // The direct client is owned only when both clients are created here. Cases: nothing
        // injected gives two owned clients; only httpClient injected leaves _directHttpClient
        // null; both injected uses both unowned; only a direct client injected uses it unowned
        // beside an owned default client.
        _ownsDirectHttpClient = directHttpClient == null && _ownsHttpClient;
        _directHttpClient = directHttpClient ?? (_ownsDirectHttpClient
            ? new HttpClient(CreateHandler(useProxy: false)) { Timeout = timeout }
            : null!);

        // First run is 60 minutes after construction, then hourly; errors inside the async lambda
        // are absorbed by CheckMembershipPeriodicAsync's own catch.
        _periodicCheckTimer = new Timer(async _ => await CheckMembershipPeriodicAsync().ConfigureAwait(false),
            null, TimeSpan.FromMinutes(60), TimeSpan.FromMinutes(60));

        // Resume events trigger an early membership check; a failed subscription is swallowed so
        // the service still works without this hook.
        try
        {
            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
        }
        catch
        {
        }

        // Any network availability or address change resets the endpoint and egress choices; as
        // with the power hook, a failed subscription is ignored.
        try
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkChanged;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only a resume while a validated session exists starts a check, and it is fire-and-forget so
    /// the event handler returns at the first await.
    /// </summary>
    private void OnPowerModeChanged(object? sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        if (e.Mode == Microsoft.Win32.PowerModes.Resume && IsAuthenticated)
        {
            _ = CheckMembershipPeriodicAsync();
        }
    }

    /// <summary>
    /// Runs on whatever thread raises the network event; both writes go to volatile fields so
    /// in-flight requesters see them, and the next request tries the primary URL through the
    /// proxied client again.
    /// </summary>
    private void OnNetworkChanged(object? sender, EventArgs e)
    {
        _preferDirect = false;
        _activeBaseUrl = _config.Url.TrimEnd('/');
    }

    /// <summary>
    /// Snapshots the current flags and objects into the event args; handlers run synchronously on
    /// the caller's thread, which may be a timer or thread-pool thread.
    /// </summary>
    private void NotifyAuthState()
    {
        AuthStateChanged?.Invoke(this, new AuthStateChangedEventArgs(
            IsAuthenticated, SessionValidated, CurrentSession?.User, CurrentProfile, CurrentMembership));
    }

    /// <summary>
    /// Builds one request against a chosen base URL with a JSON Accept header, the apikey header
    /// and a bearer token. A request message can only be sent once, so callers build a fresh one
    /// for each attempt.
    /// </summary>
    private HttpRequestMessage CreateRequest(HttpMethod method, string relativeUri, string? bearerToken = null,
        string? baseUrlOverride = null)
    {
        string baseUrl = (baseUrlOverride ?? _activeBaseUrl).TrimEnd('/');
        // Joins with exactly one slash: base "host" with "auth/v1/user" or "/auth/v1/user" both
        // give "host/auth/v1/user".
        var fullUrl = relativeUri.StartsWith("/") ? baseUrl + relativeUri : baseUrl + "/" + relativeUri;
        var req = new HttpRequestMessage(method, fullUrl);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        req.Headers.Add("apikey", _config.AnonKey);

        // Token precedence is the explicit bearer, then the session access token, then the anon
        // key, so unauthenticated calls such as signup still carry a Bearer header.
        string token = bearerToken ?? CurrentSession?.AccessToken ?? _config.AnonKey;
        // Skipped only when all three sources are empty.
        if (!string.IsNullOrEmpty(token))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        return req;
    }

    /// <summary>
    /// Gateway-style statuses 502, 503 and 504 count as transient; every other status, including
    /// 500, is treated as a real answer and returned to the caller.
    /// </summary>
    private static bool IsProxyTransientFailure(HttpStatusCode status) =>
        status is HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout;

    /// <summary>
    /// Only selects which log message is written when the proxied client fails; ToString includes
    /// inner exceptions, so loopback host text anywhere in the chain matches.
    /// </summary>
    private static bool IsLoopbackProxyError(Exception ex)
    {
        var message = ex.ToString();
        return message.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || message.Contains("localhost", StringComparison.OrdinalIgnoreCase)
            || message.Contains("[::1]", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Chooses between the proxied and the direct client for one logical request. With
    /// _preferDirect already set only the direct client is tried; otherwise the proxied client goes
    /// first and the direct client gets one retry after a 502/503/504 or a proxy-like exception.
    /// Exceptions from the final attempt propagate to the caller.
    /// </summary>
    private async Task<HttpResponseMessage> SendDirectAwareAsync(
        Func<HttpRequestMessage> buildRequest,
        TimeSpan? attemptTimeout,
        CancellationToken ct)
    {
        // Each call builds and disposes its own request, so the retry never resends a consumed
        // message or content.
        async Task<HttpResponseMessage> SendWithAsync(HttpClient client)
        {
            using var req = buildRequest();
            // The optional per-attempt limit is linked to the caller's token; when it fires
            // SendAsync throws TaskCanceledException while ct itself stays uncancelled, which
            // SendWithFallbackAsync treats as a timeout.
            if (attemptTimeout.HasValue)
            {
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                attemptCts.CancelAfter(attemptTimeout.Value);
                return await client.SendAsync(req, attemptCts.Token).ConfigureAwait(false);
            }
            return await client.SendAsync(req, ct).ConfigureAwait(false);
        }

        // True when a direct client exists and either this instance created the default client or
        // did not create the direct one. With nothing injected it is true; with only httpClient
        // injected the direct client is null and it is false.
        var bypassAvailable = _directHttpClient != null && (_ownsHttpClient || !_ownsDirectHttpClient);
        // Sticky bypass: no proxied attempt and no retry happen on this path.
        if (_preferDirect && bypassAvailable)
        {
            return await SendWithAsync(_directHttpClient!).ConfigureAwait(false);
        }

        try
        {
            var response = await SendWithAsync(_httpClient).ConfigureAwait(false);
            // Without a bypass the status, even a 502, is returned unchanged for
            // SendWithFallbackAsync to judge.
            if (!bypassAvailable || !IsProxyTransientFailure(response.StatusCode))
            {
                return response;
            }

            App.Log($"(auth) Default egress returned {(int)response.StatusCode}; retrying via direct connection.");
            // The gateway response is disposed before retrying; a transient status does not set
            // _preferDirect, so the next call still tries the proxy first.
            response.Dispose();
        }
        catch (Exception ex) when (LooksLikeProxyFailure(ex) && bypassAvailable)
        {
            // Reached only for an exception that LooksLikeProxyFailure accepts and only when a
            // bypass exists; other exceptions propagate unchanged. Setting the flag makes all
            // later requests skip the proxy until a network change.
            _preferDirect = true;
            if (IsLoopbackProxyError(ex))
            {
                App.Log($"(auth) Default egress rejected by local policy ({ex.Message}); retrying via direct connection.");
            }
            else
            {
                App.Log($"(auth) Default egress failed ({ex.Message}); retrying via direct connection.");
            }
        }

        // Reached after either a transient status or a caught proxy-like failure; this final
        // attempt is not guarded.
        return await SendWithAsync(_directHttpClient!).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the request to the active endpoint; if that endpoint fails with a transient proxy
    /// error (502/503/504/network failure/timeout), retries once on the fallback endpoint and
    /// promotes the fallback when it answers. Each attempt builds its own request.
    /// </summary>
    private async Task<HttpResponseMessage> SendWithFallbackAsync(
        HttpMethod method, string relativeUri, object? payload = null,
        string? bearerToken = null, CancellationToken ct = default,
        Action<HttpRequestMessage>? configureRequest = null)
    {
        // Both base URLs are read once, so a concurrent promotion or reset cannot mix endpoints
        // within this call.
        var primaryBase = _activeBaseUrl;
        var fallbackBase = _fallbackBaseUrl;

        // Rebuilds the whole request, payload and extra headers for a given base, since every
        // attempt in either helper needs a fresh message.
        HttpRequestMessage BuildRequest(string baseUrl)
        {
            var req = CreateRequest(method, relativeUri, bearerToken, baseUrlOverride: baseUrl);
            if (payload != null)
            {
                req.Content = JsonPayload(payload);
            }
            configureRequest?.Invoke(req);
            return req;
        }

        // Fallback needs a usable client setup, a non-empty fallback URL and a fallback different
        // from the current base. Once the fallback has been promoted, primaryBase equals
        // fallbackBase and this is false, so calls stay on the fallback with a single attempt
        // until OnNetworkChanged restores the primary.
        bool canFallback = !(!_ownsHttpClient && _directHttpClient == null) &&
                           !string.IsNullOrEmpty(fallbackBase) &&
                           !string.Equals(primaryBase, fallbackBase, StringComparison.OrdinalIgnoreCase);

        // No fallback: one logical attempt, limited only by the client timeout and ct.
        if (!canFallback)
        {
            return await SendDirectAwareAsync(() => BuildRequest(primaryBase), attemptTimeout: null, ct)
                .ConfigureAwait(false);
        }

        // Tighter timeout on the primary attempt so a blackholed primary falls back promptly.
        var primaryTimeout = TimeSpan.FromSeconds(Math.Clamp(_config.TimeoutSeconds, 4, 6));
        // Primary limit example: TimeoutSeconds = 30 gives 6 seconds, 2 gives 4, 5 stays 5. Each
        // attempt inside SendDirectAwareAsync, proxied or direct, gets its own limit.
        try
        {
            var response = await SendDirectAwareAsync(
                () => BuildRequest(primaryBase), primaryTimeout, ct).ConfigureAwait(false);
            // Any non-gateway status, including 4xx auth errors and 500, is final and no fallback
            // is tried.
            if (!IsProxyTransientFailure(response.StatusCode))
            {
                return response;
            }
            App.Log($"(auth) Primary endpoint {primaryBase} returned {(int)response.StatusCode}; falling back to {fallbackBase}");
            response.Dispose();
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Fires only when ct was not cancelled, so a user cancellation still propagates
            // instead of triggering a fallback.
            App.Log($"(auth) Primary endpoint {primaryBase} timed out; falling back to {fallbackBase}");
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Net.Sockets.SocketException)
        {
            // Plain network failures also move on to the fallback; any other exception type
            // propagates.
            App.Log($"(auth) Primary endpoint {primaryBase} failed ({ex.Message}); falling back to {fallbackBase}");
        }

        // The fallback attempt has no per-attempt limit and its exceptions propagate to the
        // caller.
        var fallbackResponse = await SendDirectAwareAsync(() => BuildRequest(fallbackBase), attemptTimeout: null, ct)
            .ConfigureAwait(false);
        // A fallback that itself returns 502/503/504 is still returned to the caller but is not
        // promoted.
        if (!IsProxyTransientFailure(fallbackResponse.StatusCode))
        {
            // Promote the known-good endpoint for subsequent calls.
            _activeBaseUrl = fallbackBase;
        }
        return fallbackResponse;
    }

    /// <summary>
    /// Serializes with default System.Text.Json settings, so property names are sent exactly as
    /// declared, such as the snake_case names of the anonymous payloads, and null members are
    /// written as JSON null.
    /// </summary>
    private static StringContent JsonPayload(object data) =>
        new(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json");

    /// <summary>
    /// Shared read options; case-insensitive matching binds JSON names that differ from the model
    /// properties only in letter case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Pulls an error code and message out of the differing error shapes the Auth and PostgREST
    /// endpoints return. A nested object under error yields its message as both code and message.
    /// Otherwise error_code wins over code, and msg over message over error_description.
    /// </summary>
    private static (string Code, string Message) ParseError(string responseBody, HttpStatusCode statusCode)
    {
        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            var root = doc.RootElement;
            if (root.TryGetProperty("error", out var errElement) && errElement.ValueKind == JsonValueKind.Object)
            {
                string errMsg = errElement.TryGetProperty("message", out var msg) ? msg.GetString() ?? "" : "";
                return (errMsg, errMsg);
            }
            
            string code = string.Empty;
            // code is read with ToString so a numeric code works as well as a string; error_code
            // must be a JSON string, otherwise GetString throws and the catch below applies.
            if (root.TryGetProperty("error_code", out var codeElement))
                code = codeElement.GetString() ?? string.Empty;
            else if (root.TryGetProperty("code", out var codeElement2))
                code = codeElement2.ToString();

            string message = string.Empty;
            if (root.TryGetProperty("msg", out var msgElement))
                message = msgElement.GetString() ?? string.Empty;
            else if (root.TryGetProperty("message", out var msgElement2))
                message = msgElement2.GetString() ?? string.Empty;
            else if (root.TryGetProperty("error_description", out var descElement))
                message = descElement.GetString() ?? string.Empty;

            return new(code, message);
        }
        catch
        {
            // Non-JSON or empty bodies land here; an HTML gateway page becomes the message, and an
            // empty body gives two empty strings.
            return new(string.Empty, responseBody);
        }
    }

    /// <summary>
    /// Maps a failed response to an AuthStatus and a user-facing message. Checks run in a fixed
    /// order and the first match wins: invite and signup codes, rate limiting, disabled email
    /// login, bad credentials, unconfirmed email, existing user, weak password, expired code.
    /// Example: HTTP 429 with an empty body parses to empty code and message and maps to
    /// RateLimited by status alone; HTTP 500 with body {} falls through to the generic message
    /// quoting the status number.
    /// </summary>
    private static AuthResult MapError(HttpStatusCode statusCode, string responseBody)
    {
        var (code, message) = ParseError(responseBody, statusCode);
        // Lowercasing lets the message checks match regardless of case; the upper-case invite and
        // signup codes are compared exactly against code.
        string lowerMsg = message.ToLowerInvariant();
        string lowerCode = code.ToLowerInvariant();

        if (code == "INVITE_CODE_REQUIRED" || lowerMsg.Contains("invite_code_required"))
            return AuthResult.Fail(AuthStatus.InviteCodeRequired, "请输入内测邀请码。");
        if (code == "INVITE_CODE_INVALID" || lowerMsg.Contains("invite_code_invalid"))
            return AuthResult.Fail(AuthStatus.InviteCodeInvalid, "内测码无效，请检查是否输入正确。");
        if (code == "INVITE_CODE_USED" || lowerMsg.Contains("invite_code_used"))
            return AuthResult.Fail(AuthStatus.InviteCodeUsed, "该内测码已被使用。");
        if (code == "INVITE_CODE_IN_USE" || lowerMsg.Contains("invite_code_in_use"))
            return AuthResult.Fail(AuthStatus.InviteCodeInUse, "该内测码正在被使用，请 1 小时后再试。");
        if (code == "SIGNUP_METHOD_NOT_ALLOWED" || lowerMsg.Contains("signup_method_not_allowed"))
            return AuthResult.Fail(AuthStatus.UnknownError, "仅支持邮箱与内测码注册。");
        if (code == "SIGNUP_UNAVAILABLE" || lowerMsg.Contains("signup_unavailable"))
            return AuthResult.Fail(AuthStatus.UnknownError, "注册服务暂时不可用，请稍后重试。");

        // Rate limiting is recognised by status 429 or by a code containing rate_limit, so it
        // outranks every message-based check below.
        if (statusCode == HttpStatusCode.TooManyRequests || code == "over_request_rate_limit" || lowerCode.Contains("rate_limit"))
            return AuthResult.Fail(AuthStatus.RateLimited, "操作过于频繁，请稍后再试。");

        if (code == "email_provider_disabled" || lowerMsg.Contains("email logins are disabled"))
            return AuthResult.Fail(AuthStatus.NotConfigured, "云端尚未启用邮箱登录，请联系管理员。");

        if (lowerMsg.Contains("invalid login credentials") || code == "invalid_credentials")
            return AuthResult.Fail(AuthStatus.InvalidCredentials, "邮箱或密码错误。");

        if (lowerMsg.Contains("email not confirmed") || code == "email_not_confirmed")
            return AuthResult.Fail(AuthStatus.EmailNotConfirmed, "邮箱尚未验证，请查收验证码邮件输入验证码。");

        if (lowerMsg.Contains("user already registered") || code == "user_already_exists")
            return AuthResult.Fail(AuthStatus.UserAlreadyExists, "该邮箱已被注册，请直接登录或找回密码。");

        if (lowerMsg.Contains("password should be at least") || lowerMsg.Contains("weak password") || code == "weak_password")
            return AuthResult.Fail(AuthStatus.WeakPassword, "密码强度不足，请至少输入 8 位字符。");

        if (lowerMsg.Contains("otp expired") || lowerMsg.Contains("token has expired or is invalid") || code == "otp_expired")
            return AuthResult.Fail(AuthStatus.InvalidCredentials, "验证码错误或已过期，请重新获取。");

        // An unrecognised but non-empty server message is shown as is; only a blank one gets the
        // generic text with the HTTP status.
        return AuthResult.Fail(AuthStatus.UnknownError, string.IsNullOrWhiteSpace(message) ? $"服务器响应异常 (HTTP {(int)statusCode})" : message);
    }

    /// <summary>Registers a new account via email and invite code. Sends 6-digit verification code.</summary>
    public async Task<AuthResult> SignUpAsync(string email, string password, string inviteCode, CancellationToken ct = default)
    {
        // Validation happens locally before any request: configuration, invite code format, then
        // password length.
        if (!_config.IsConfigured)
            return AuthResult.Fail(AuthStatus.NotConfigured, "账号服务尚未配置，请在配置文件中设置 Supabase 项目 URL 与公开 Key。");

        var cleanEmail = email.Trim();
        // Two fixed email values, compared case-insensitively after trimming, may register without
        // entering an invite code.
        bool isAdmin = string.Equals(cleanEmail, "owner@mail.example", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(cleanEmail, "owner2@mail.example", StringComparison.OrdinalIgnoreCase);

        // Normalize yields empty for a code it rejects; only then does the fixed-address exception
        // above apply.
        var safeCode = InviteCodeHelper.Normalize(inviteCode);
        if (string.IsNullOrEmpty(safeCode))
        {
            if (isAdmin)
            {
                safeCode = "YOUR_ADMIN_BYPASS_CODE";
            }
            else
            {
                return AuthResult.Fail(AuthStatus.InviteCodeInvalid, "内测码格式无效，请检查是否输入正确（需 12 位有效字符）。");
            }
        }

        // Eight characters is the local minimum, the same as in ConfirmPasswordResetAsync and
        // UpdatePasswordAsync; a server-side rejection is reported through MapError as
        // WeakPassword.
        if (string.IsNullOrEmpty(password) || password.Length < 8)
            return AuthResult.Fail(AuthStatus.WeakPassword, "密码长度至少需要 8 个字符。");

        try
        {
            // Pass the invite code in auth metadata.
            var body = new Dictionary<string, object>
            {
                ["email"] = cleanEmail,
                ["password"] = password,
                ["data"] = new Dictionary<string, string> { ["invite_code"] = safeCode }
            };

            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/auth/v1/signup", payload: body, ct: ct).ConfigureAwait(false);
            var respContent = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // MapError recognises the invite-code errors the server can return during signup.
            if (!resp.IsSuccessStatusCode)
                return MapError(resp.StatusCode, respContent);

            using var doc = JsonDocument.Parse(respContent);
            var root = doc.RootElement;
            // An empty identities array is reported as an already registered email even though the
            // request succeeded.
            if (root.TryGetProperty("identities", out var idArr) && idArr.ValueKind == JsonValueKind.Array && idArr.GetArrayLength() == 0)
                return AuthResult.Fail(AuthStatus.UserAlreadyExists, "该邮箱已被注册，请直接登录或找回密码。");

            // The user is read either from a nested user object or from a top-level object with an
            // id; it stays null if neither is present.
            SupabaseUser? user = null;
            if (root.TryGetProperty("user", out var uEl))
            {
                user = JsonSerializer.Deserialize<SupabaseUser>(uEl.GetRawText(), JsonOpts);
            }
            else if (root.TryGetProperty("id", out _))
            {
                user = JsonSerializer.Deserialize<SupabaseUser>(respContent, JsonOpts);
            }

            // A session comes back only when the server does not require email confirmation;
            // without one the method reports pending verification and VerifySignupCodeAsync
            // completes the flow.
            if (root.TryGetProperty("session", out var sessionElement) && sessionElement.ValueKind != JsonValueKind.Null)
            {
                var session = JsonSerializer.Deserialize<SupabaseSession>(sessionElement.GetRawText(), JsonOpts);
                if (session != null)
                {
                    // CurrentSession must be set before the membership and profile calls start,
                    // because both read its access token.
                    CurrentSession = session;
                    if (_keepSignedIn)
                    {
                        await _sessionStore.SaveSessionAsync(session, ct).ConfigureAwait(false);
                        HasStoredSession = true;
                    }

                    // Membership and profile load concurrently; the second await on membershipTask
                    // only reads the finished result.
                    var membershipTask = GetMembershipAsync(ct);
                    await Task.WhenAll(membershipTask, FetchProfileAsync(user?.Id, ct)).ConfigureAwait(false);

                    var membership = await membershipTask.ConfigureAwait(false);
                    // With an inactive membership the session stays in CurrentSession but
                    // SessionValidated remains false, so IsAuthenticated is false and execution
                    // falls through to the pending-verification result.
                    if (membership?.IsActive == true)
                    {
                        SessionValidated = true;
                        ScheduleExpiryTimer(membership);
                        NotifyAuthState();
                        return AuthResult.Ok("注册成功并已激活 15 天内测会员！", user, session, CurrentProfile, membership);
                    }
                }
            }

            return AuthResult.PendingVerification($"注册申请已提交。6 位验证码已发送至 {InviteCodeHelper.MaskEmail(cleanEmail)}，1 小时内有效。", user);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // A cancellation requested through ct skips this filter and is caught by the general
            // handler below as an unknown error.
            return AuthResult.Fail(AuthStatus.Timeout, "请求超时，请稍后重试。");
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Net.Sockets.SocketException)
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

    /// <summary>Verifies a registration 6-digit OTP code via email to kickstart a secure session.</summary>
    public async Task<AuthResult> VerifySignupCodeAsync(string email, string code, CancellationToken ct = default)
    {
        // Exchanges an emailed signup code for a session, then applies the same membership and
        // admin checks as sign-in before marking the session validated.
        if (!_config.IsConfigured)
            return AuthResult.Fail(AuthStatus.NotConfigured, "账号服务尚未配置。");

        var cleanEmail = email.Trim();
        var cleanCode = code.Trim();

        try
        {
            var body = new
            {
                type = "signup",
                email = cleanEmail,
                token = cleanCode
            };

            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/auth/v1/verify", payload: body, ct: ct).ConfigureAwait(false);
            var respContent = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // Any failure of the signup-type verification triggers one retry as type email,
            // whatever the error; the error reported is the one from the second attempt.
            if (!resp.IsSuccessStatusCode)
            {
                // Retry with type "email" if "signup" failed
                var altBody = new
                {
                    type = "email",
                    email = cleanEmail,
                    token = cleanCode
                };
                using var altResp = await SendWithFallbackAsync(HttpMethod.Post, "/auth/v1/verify", payload: altBody, ct: ct).ConfigureAwait(false);
                var altContent = await altResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!altResp.IsSuccessStatusCode)
                {
                    return MapError(altResp.StatusCode, altContent);
                }
                // From here respContent holds the body of whichever attempt succeeded.
                respContent = altContent;
            }

            // A body without an access token is treated as malformed.
            var session = JsonSerializer.Deserialize<SupabaseSession>(respContent, JsonOpts);
            if (session == null || string.IsNullOrEmpty(session.AccessToken))
                return AuthResult.Fail(AuthStatus.UnknownError, "验证返回数据解析异常。");

            CurrentSession = session;
            // Stored only when _keepSignedIn is true; on a fresh instance that is true, otherwise
            // it reflects the last SignInAsync choice.
            if (_keepSignedIn)
            {
                await _sessionStore.SaveSessionAsync(session, ct).ConfigureAwait(false);
                HasStoredSession = true;
            }

            // All three start at once against CurrentSession's token; each catches its own errors,
            // so WhenAll does not throw for them.
            var membershipTask = GetMembershipAsync(ct);
            var adminTask = CheckIsAdminAsync(ct);
            var profTask = FetchProfileAsync(session.User?.Id, ct);

            await Task.WhenAll(membershipTask, adminTask, profTask).ConfigureAwait(false);
            var membership = await membershipTask.ConfigureAwait(false);
            bool isCloudAdmin = await adminTask.ConfigureAwait(false);

            // For an admin without an active membership, synthesize a permanent admin entitlement locally.
            if (isCloudAdmin)
            {
                // The synthesized entitlement lives only in this local variable; CurrentMembership
                // keeps whatever GetMembershipAsync stored. Example: an admin with no server
                // membership gets State active, Tier admin and an expiry 100 years ahead.
                if (membership == null || !membership.IsActive)
                {
                    membership = new MembershipStatus
                    {
                        State = "active",
                        Tier = "admin",
                        StartsAt = DateTimeOffset.UtcNow,
                        ExpiresAt = DateTimeOffset.UtcNow.AddYears(100),
                        ServerNow = DateTimeOffset.UtcNow
                    };
                }
            }

            if (membership?.IsActive == true)
            {
                SessionValidated = true;
                ScheduleExpiryTimer(membership);
                NotifyAuthState();
                return AuthResult.Ok(
                    isCloudAdmin ? "欢迎回来，系统管理员！已激活永久管理权限。" : "邮箱验证成功，15 天内测会员已激活！",
                    session.User, session, CurrentProfile, membership);
            }

            // A suspended membership and any other inactive result both sign out locally without
            // revoking the token, differing only in the status reported.
            if (string.Equals(membership?.State, "suspended", StringComparison.OrdinalIgnoreCase))
            {
                await SignOutAsync(revokeRemote: false, ct).ConfigureAwait(false);
                return AuthResult.Fail(AuthStatus.MembershipSuspended, "账号已被管理员暂停，如需恢复请联系管理员。");
            }

            await SignOutAsync(revokeRemote: false, ct).ConfigureAwait(false);
            return AuthResult.Fail(AuthStatus.NoReservation, "邮箱已验证，但内测码已失效或已被他人使用，请联系管理员。");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return AuthResult.Fail(AuthStatus.Timeout, "请求超时，请稍后重试。");
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Net.Sockets.SocketException)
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

    /// <summary>Resends signup email verification code.</summary>
    public async Task<AuthResult> ResendSignupCodeAsync(string email, CancellationToken ct = default)
    {
        // Asks Auth to resend the signup code; success carries no data and failures go through
        // MapError.
        if (!_config.IsConfigured) return AuthResult.Fail(AuthStatus.NotConfigured, "账号服务尚未配置。");
        try
        {
            var body = new { type = "signup", email = email.Trim() };
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/auth/v1/resend", payload: body, ct: ct).ConfigureAwait(false);
            var respContent = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
                return MapError(resp.StatusCode, respContent);

            return AuthResult.Ok("验证码已重新发送，请查收邮件。");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return AuthResult.Fail(AuthStatus.Timeout, "请求超时，请稍后重试。");
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Net.Sockets.SocketException)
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

    /// <summary>Verifies email/password, restores session and validates active membership.</summary>
    public async Task<AuthResult> SignInAsync(string email, string password, bool keepSignedIn = true,
        CancellationToken ct = default)
    {
        if (!_config.IsConfigured)
            return AuthResult.Fail(AuthStatus.NotConfigured, "账号服务尚未配置，请在配置文件中设置 Supabase 项目 URL 与公开 Key。");

        // Remembered even if this sign-in fails, which affects later signup and verification
        // storage.
        _keepSignedIn = keepSignedIn;
        try
        {
            // 1) Authenticate via email/password
            var body = new { email = email.Trim(), password };
            // Password grant; the email is trimmed but the password is sent exactly as typed.
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/auth/v1/token?grant_type=password",
                payload: body, ct: ct).ConfigureAwait(false);
            var respContent = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
                return MapError(resp.StatusCode, respContent);

            var session = JsonSerializer.Deserialize<SupabaseSession>(respContent, JsonOpts);
            if (session == null || string.IsNullOrEmpty(session.AccessToken))
                return AuthResult.Fail(AuthStatus.UnknownError, "登录返回数据解析异常。");

            CurrentSession = session;
            // Choosing not to stay signed in also wipes any session left in the store from an
            // earlier run.
            if (keepSignedIn)
            {
                await _sessionStore.SaveSessionAsync(session, ct).ConfigureAwait(false);
                HasStoredSession = true;
            }
            else
            {
                await _sessionStore.ClearSessionAsync(ct).ConfigureAwait(false);
                HasStoredSession = false;
            }

            // 2) Fetch membership and profile
            var membershipTask = GetMembershipAsync(ct);
            // Membership, admin flag and profile load concurrently; none of these calls throws, so
            // the awaits below only read results.
            var adminTask = CheckIsAdminAsync(ct);
            var profTask = FetchProfileAsync(session.User?.Id, ct);

            await Task.WhenAll(membershipTask, adminTask, profTask).ConfigureAwait(false);
            var membership = await membershipTask.ConfigureAwait(false);
            bool isCloudAdmin = await adminTask.ConfigureAwait(false);

            // For an admin without an active membership, synthesize a permanent admin entitlement locally.
            if (isCloudAdmin)
            {
                if (membership == null || !membership.IsActive)
                {
                    membership = new MembershipStatus
                    {
                        State = "active",
                        Tier = "admin",
                        StartsAt = DateTimeOffset.UtcNow,
                        ExpiresAt = DateTimeOffset.UtcNow.AddYears(100),
                        ServerNow = DateTimeOffset.UtcNow
                    };
                }
            }

            // Only non-admins are gated: expired, suspended, missing or none memberships sign out
            // locally with a specific message. Any other state passes here even when IsActive is
            // false, whereas RestoreSessionAsync also rejects inactive memberships.
            if (!isCloudAdmin)
            {
                if (string.Equals(membership?.State, "expired", StringComparison.OrdinalIgnoreCase))
                {
                    // The expiry is shown in local time; without one the message uses a fixed
                    // fallback word.
                    var expiryStr = membership?.GetLocalExpiryTime()?.ToString("yyyy-MM-dd HH:mm") ?? "之前";
                    await SignOutAsync(revokeRemote: false, ct).ConfigureAwait(false);
                    return AuthResult.Fail(AuthStatus.MembershipExpired, $"内测会员已于 {expiryStr} 到期，账号已停用，如需延期请联系管理员。");
                }
                if (string.Equals(membership?.State, "suspended", StringComparison.OrdinalIgnoreCase))
                {
                    await SignOutAsync(revokeRemote: false, ct).ConfigureAwait(false);
                    return AuthResult.Fail(AuthStatus.MembershipSuspended, "账号已被管理员暂停，如需恢复请联系管理员。");
                }
                if (membership == null || string.Equals(membership.State, "none", StringComparison.OrdinalIgnoreCase))
                {
                    await SignOutAsync(revokeRemote: false, ct).ConfigureAwait(false);
                    return AuthResult.Fail(AuthStatus.NoReservation, "未检测到有效的内测会员记录，请联系管理员。");
                }
            }

            // Validation succeeds here; for admins the entitlement cache stores the synthesized
            // entitlement, for others the server membership.
            SessionValidated = true;
            if (membership != null && !string.IsNullOrEmpty(CurrentSession.User?.Id))
            {
                _entitlementCache.Save(CurrentSession.User.Id, membership);
            }
            // A null membership only cancels any old expiry timer.
            ScheduleExpiryTimer(membership);
            // Device registration runs fire-and-forget with a limit of 3 and its result is
            // discarded; RegisterCurrentDeviceAsync returns null on errors, so nothing surfaces
            // here.
            _ = RegisterCurrentDeviceAsync(3);
            NotifyAuthState();
            return AuthResult.Ok("登录成功。", session.User, session, CurrentProfile, membership);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return AuthResult.Fail(AuthStatus.Timeout, "请求超时，请稍后重试。");
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Net.Sockets.SocketException)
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

    /// <summary>Renews access token via stored refresh token grant.</summary>
    public async Task<AuthResult> RefreshSessionAsync(CancellationToken ct = default)
    {
        // Needs a current session with a refresh token; on success only the tokens are replaced,
        // while profile and membership are kept.
        if (!_config.IsConfigured || CurrentSession == null || string.IsNullOrEmpty(CurrentSession.RefreshToken))
            return AuthResult.Fail(AuthStatus.NotConfigured, "无可刷新的登录态。");

        try
        {
            var body = new { refresh_token = CurrentSession.RefreshToken };
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/auth/v1/token?grant_type=refresh_token",
                payload: body, ct: ct).ConfigureAwait(false);
            var respContent = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // A server rejection of the refresh token signs out locally, clearing CurrentSession
            // and the store; RestoreSessionAsync tells this case apart by CurrentSession becoming
            // null.
            if (!resp.IsSuccessStatusCode)
            {
                await SignOutAsync(revokeRemote: false, ct).ConfigureAwait(false);
                return MapError(resp.StatusCode, respContent);
            }

            var session = JsonSerializer.Deserialize<SupabaseSession>(respContent, JsonOpts);
            if (session != null && !string.IsNullOrEmpty(session.AccessToken))
            {
                CurrentSession = session;
                // The new tokens are persisted only if a stored session already exists, so a
                // session the user chose not to keep stays in memory only.
                if (HasStoredSession) await _sessionStore.SaveSessionAsync(session, ct).ConfigureAwait(false);
                return AuthResult.Ok("登录态已刷新。", session.User, session, CurrentProfile, CurrentMembership);
            }

            return AuthResult.Fail(AuthStatus.UnknownError, "刷新会话解析失败。");
        }
        catch (Exception ex)
        {
            // Any exception, including a timeout or cancellation, is reported as a network failure
            // and leaves CurrentSession and the store untouched.
            App.Log("(auth) RefreshSession error: " + ex.GetType().Name + " - " + ex.Message);
            return AuthResult.Fail(AuthStatus.NetworkError, "刷新会话失败，网络异常。");
        }
    }

    /// <summary>
    /// Restores the stored session, refreshing it when expired, and validates it against the server.
    /// Stored credentials are kept when the network is unavailable.
    /// </summary>
    public async Task<AuthResult> RestoreSessionAsync(CancellationToken ct = default)
    {
        // Steps: load the stored session, refresh it if expired, confirm it with a user lookup,
        // refresh once more on 401, then run the membership, admin and profile checks. Offline
        // failures keep the stored credentials; rejections by the server clear them.
        if (!_config.IsConfigured) return AuthResult.Fail(AuthStatus.NotConfigured, "账号服务尚未配置。");

        try
        {
            var storedSession = await _sessionStore.LoadSessionAsync(ct).ConfigureAwait(false);
            if (storedSession == null || string.IsNullOrEmpty(storedSession.AccessToken))
            {
                HasStoredSession = false;
                SessionValidated = false;
                CurrentSession = null;
                NotifyAuthState();
                return AuthResult.Fail(AuthStatus.NotConfigured, "未发现已保存的登录凭据。");
            }

            // Set before validation, so HasStoredSession is true while SessionValidated is still
            // false.
            HasStoredSession = true;
            // An expired token without a refresh token skips this block and is sent as is; a 401
            // then clears it below, because the 401 branch also needs a refresh token.
            if (storedSession.IsExpired && !string.IsNullOrEmpty(storedSession.RefreshToken))
            {
                // RefreshSessionAsync reads the refresh token from CurrentSession, so it is
                // assigned first.
                CurrentSession = storedSession;
                var refreshed = await RefreshSessionAsync(ct).ConfigureAwait(false);
                // A refresh rejected by the server has already signed out and cleared CurrentSession.
                // Any other failure, such as a network error, keeps the stored credentials.
                if (!refreshed.IsSuccess && CurrentSession != null)
                {
                    SessionValidated = false;
                    CurrentMembership = null;
                    NotifyAuthState();
                    return refreshed;
                }
                if (!refreshed.IsSuccess || CurrentSession == null)
                {
                    HasStoredSession = false;
                    SessionValidated = false;
                    CurrentSession = null;
                    CurrentProfile = null;
                    CurrentMembership = null;
                    await _sessionStore.ClearSessionAsync(ct).ConfigureAwait(false);
                    NotifyAuthState();
                    return refreshed;
                }
                // storedSession now carries the refreshed tokens into the identity check.
                storedSession = CurrentSession;
            }

            // Verify user identity with access token
            using var resp = await SendWithFallbackAsync(HttpMethod.Get, "/auth/v1/user",
                bearerToken: storedSession.AccessToken, ct: ct).ConfigureAwait(false);

            // Only a 401 with a refresh token retries; any other non-success status, or a 401
            // without a refresh token, discards the stored session.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && !string.IsNullOrEmpty(storedSession.RefreshToken))
            {
                CurrentSession = storedSession;
                var refreshed = await RefreshSessionAsync(ct).ConfigureAwait(false);
                // As above: only a refresh rejected by the server clears the stored credentials.
                if (!refreshed.IsSuccess && CurrentSession != null)
                {
                    SessionValidated = false;
                    CurrentMembership = null;
                    NotifyAuthState();
                    return refreshed;
                }
                if (!refreshed.IsSuccess || CurrentSession == null)
                {
                    HasStoredSession = false;
                    SessionValidated = false;
                    CurrentSession = null;
                    CurrentProfile = null;
                    CurrentMembership = null;
                    await _sessionStore.ClearSessionAsync(ct).ConfigureAwait(false);
                    NotifyAuthState();
                    return refreshed;
                }
                storedSession = CurrentSession;
            }
            else if (!resp.IsSuccessStatusCode)
            {
                HasStoredSession = false;
                SessionValidated = false;
                CurrentSession = null;
                CurrentProfile = null;
                CurrentMembership = null;
                await _sessionStore.ClearSessionAsync(ct).ConfigureAwait(false);
                NotifyAuthState();
                return AuthResult.Fail(AuthStatus.InvalidCredentials, "已保存的登录态已失效，请重新登录。");
            }
            else
            {
                // On success the stored user is replaced with the server copy, which the profile
                // fetch and the entitlement cache key off; after a 401 refresh the user comes from
                // the refresh response instead.
                var respContent = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var sessionUser = JsonSerializer.Deserialize<SupabaseUser>(respContent, JsonOpts);
                if (sessionUser != null) storedSession.User = sessionUser;
            }

            CurrentSession = storedSession;

            // Run membership, admin checks, and profile fetch concurrently in parallel
            var membershipTask = GetMembershipAsync(ct);
            var adminTask = CheckIsAdminAsync(ct);
            var profTask = FetchProfileAsync(CurrentSession.User?.Id, ct);

            await Task.WhenAll(membershipTask, adminTask, profTask).ConfigureAwait(false);
            var membership = await membershipTask.ConfigureAwait(false);
            bool isCloudAdmin = await adminTask.ConfigureAwait(false);

            // For an admin without an active membership, synthesize a permanent admin entitlement locally.
            if (isCloudAdmin)
            {
                if (membership == null || !membership.IsActive)
                {
                    membership = new MembershipStatus
                    {
                        State = "active",
                        Tier = "admin",
                        StartsAt = DateTimeOffset.UtcNow,
                        ExpiresAt = DateTimeOffset.UtcNow.AddYears(100),
                        ServerNow = DateTimeOffset.UtcNow
                    };
                }
            }

            if (!isCloudAdmin)
            {
                if (string.Equals(membership?.State, "expired", StringComparison.OrdinalIgnoreCase))
                {
                    var expiryStr = membership?.GetLocalExpiryTime()?.ToString("yyyy-MM-dd HH:mm") ?? "之前";
                    await SignOutAsync(revokeRemote: false, ct).ConfigureAwait(false);
                    return AuthResult.Fail(AuthStatus.MembershipExpired, $"内测会员已于 {expiryStr} 到期，账号已停用，如需延期请联系管理员。");
                }
                else if (string.Equals(membership?.State, "suspended", StringComparison.OrdinalIgnoreCase))
                {
                    await SignOutAsync(revokeRemote: false, ct).ConfigureAwait(false);
                    return AuthResult.Fail(AuthStatus.MembershipSuspended, "账号已被管理员暂停，如需恢复请联系管理员。");
                }
                // Unlike sign-in, any membership that is not active is rejected here, so states
                // other than the named ones still sign out.
                if (membership == null || !membership.IsActive)
                {
                    await SignOutAsync(revokeRemote: false, ct).ConfigureAwait(false);
                    return AuthResult.Fail(AuthStatus.NoReservation, "未检测到有效的内测会员记录，请联系管理员。");
                }
            }

            SessionValidated = true;
            if (membership != null && !string.IsNullOrEmpty(CurrentSession.User?.Id))
            {
                _entitlementCache.Save(CurrentSession.User.Id, membership);
            }
            ScheduleExpiryTimer(membership);
            _ = RegisterCurrentDeviceAsync(3);
            NotifyAuthState();
            return AuthResult.Ok("登录态已成功恢复并验证。", CurrentSession.User, CurrentSession, CurrentProfile, membership);
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Net.Sockets.SocketException or TaskCanceledException)
        {
            // Keep stored credentials intact while offline.
            SessionValidated = false;
            // Every TaskCanceledException lands here, including one caused by ct itself;
            // SessionValidated false makes IsAuthenticated false while CurrentSession stays set
            // for a later retry.
            CurrentMembership = null;
            NotifyAuthState();
            return AuthResult.Fail(AuthStatus.NetworkError, "网络不可用，暂未验证登录态。本地功能不受影响。");
        }
        catch (Exception ex)
        {
            // Other failures, such as a store read error, are only logged and leave state as it
            // was at the point of failure.
            App.Log("(auth) RestoreSession error: " + ex.GetType().Name + " - " + ex.Message);
            return AuthResult.Fail(AuthStatus.NetworkError, "恢复登录态失败，网络或本地存储异常。");
        }
    }

    /// <summary>Revokes local and remote session tokens, clearing storage securely.</summary>
    public async Task<AuthResult> SignOutAsync(bool revokeRemote = true, CancellationToken ct = default)
    {
        // Disposing the expiry timer first keeps it from firing later and starting another
        // sign-out.
        _expiryTimer?.Dispose();
        _expiryTimer = null;

        // Remote revoke is attempted only when requested, with a token present and a configured
        // service; the failure paths inside this class pass false and clear local state only.
        if (revokeRemote && CurrentSession != null && !string.IsNullOrEmpty(CurrentSession.AccessToken) && _config.IsConfigured)
        {
            try
            {
                // The response is ignored; whatever its status or exception, local state is
                // cleared below.
                using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/auth/v1/logout",
                    bearerToken: CurrentSession.AccessToken, ct: ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                App.Log("(auth) Remote logout call ignored: " + ex.Message);
            }
        }

        // Clears everything, including the offline entitlement cache, so GetOfflineGraceMembership
        // returns null afterwards.
        CurrentSession = null;
        CurrentProfile = null;
        CurrentMembership = null;
        _entitlementCache.Clear();
        SessionValidated = false;
        HasStoredSession = false;
        // The store is cleared before the event fires, so handlers see a fully signed-out state.
        await _sessionStore.ClearSessionAsync(ct).ConfigureAwait(false);
        NotifyAuthState();
        return AuthResult.Ok("已安全退出登录。");
    }

    /// <summary>Sends reset password verification code to email.</summary>
    public async Task<AuthResult> RequestPasswordResetAsync(string email, CancellationToken ct = default)
    {
        // Asks Auth to email a recovery code; the success message masks the email as passed in,
        // before trimming.
        if (!_config.IsConfigured) return AuthResult.Fail(AuthStatus.NotConfigured, "账号服务尚未配置。");
        try
        {
            var body = new { email = email.Trim() };
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/auth/v1/recover", payload: body, ct: ct).ConfigureAwait(false);
            var respContent = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
                return MapError(resp.StatusCode, respContent);

            return AuthResult.Ok($"重置密码验证码已发送至 {InviteCodeHelper.MaskEmail(email)}，1 小时内有效。");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return AuthResult.Fail(AuthStatus.Timeout, "请求超时，请稍后重试。");
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Net.Sockets.SocketException)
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

    /// <summary>Verifies password reset code and updates user password.</summary>
    public async Task<AuthResult> ConfirmPasswordResetAsync(string email, string code, string newPassword, CancellationToken ct = default)
    {
        // Runs two requests: verifying the recovery code yields a short-lived session whose access
        // token authorises the password change. That token is only passed as an explicit bearer
        // and never becomes CurrentSession.
        if (!_config.IsConfigured) return AuthResult.Fail(AuthStatus.NotConfigured, "账号服务尚未配置。");
        if (string.IsNullOrEmpty(newPassword) || newPassword.Length < 8)
            return AuthResult.Fail(AuthStatus.WeakPassword, "新密码长度至少需要 8 个字符。");

        try
        {
            // 1. Verify code (type recovery)
            var verifyBody = new { type = "recovery", email = email.Trim(), token = code.Trim() };
            using var verifyResp = await SendWithFallbackAsync(HttpMethod.Post, "/auth/v1/verify", payload: verifyBody, ct: ct).ConfigureAwait(false);
            var verifyContent = await verifyResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!verifyResp.IsSuccessStatusCode)
                return MapError(verifyResp.StatusCode, verifyContent);

            var accessToken = JsonSerializer.Deserialize<SupabaseSession>(verifyContent, JsonOpts)?.AccessToken;
            if (string.IsNullOrEmpty(accessToken))
                return AuthResult.Fail(AuthStatus.UnknownError, "重置会话获取失败，请重试。");

            // 2. Update password
            var updateBody = new { password = newPassword };
            using var updateResp = await SendWithFallbackAsync(HttpMethod.Put, "/auth/v1/user", 
                payload: updateBody, bearerToken: accessToken, ct: ct).ConfigureAwait(false);
            var updateContent = await updateResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!updateResp.IsSuccessStatusCode)
                return MapError(updateResp.StatusCode, updateContent);

            // The local sign-out clears any signed-in state on this machine, so the user has to
            // sign in again with the new password.
            await SignOutAsync(revokeRemote: false, ct).ConfigureAwait(false);
            return AuthResult.Ok("密码重置成功，请使用新密码登录。");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return AuthResult.Fail(AuthStatus.Timeout, "请求超时，请稍后重试。");
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Net.Sockets.SocketException)
        {
            App.Log($"(auth) ConfirmPasswordReset network error: {ex.GetType().Name} - {ex.Message} (Inner: {ex.InnerException?.Message})");
            return AuthResult.Fail(AuthStatus.NetworkError, "网络连接失败，请检查网络设置。");
        }
        catch (Exception ex)
        {
            App.Log("(auth) ConfirmPasswordReset error: " + ex.GetType().Name + " - " + ex.Message);
            return AuthResult.Fail(AuthStatus.UnknownError, "重置密码失败: " + ex.Message);
        }
    }

    /// <summary>Updates password of authenticated user.</summary>
    public async Task<AuthResult> UpdatePasswordAsync(string newPassword, CancellationToken ct = default)
    {
        // Requires a validated session; unlike UpdateNicknameAsync there is no refresh retry, so
        // an expired token surfaces as a mapped Auth error.
        if (!IsAuthenticated || CurrentSession == null)
            return AuthResult.Fail(AuthStatus.InvalidCredentials, "用户未登录，无法修改密码。");
        if (string.IsNullOrEmpty(newPassword) || newPassword.Length < 8)
            return AuthResult.Fail(AuthStatus.WeakPassword, "密码长度至少需要 8 个字符。");

        try
        {
            var body = new { password = newPassword };
            using var resp = await SendWithFallbackAsync(HttpMethod.Put, "/auth/v1/user",
                payload: body, bearerToken: CurrentSession.AccessToken, ct: ct).ConfigureAwait(false);
            var respContent = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
                return MapError(resp.StatusCode, respContent);

            return AuthResult.Ok("密码修改成功。");
        }
        catch (Exception ex)
        {
            // Every exception, timeouts included, maps to UnknownError here.
            App.Log("(auth) UpdatePassword error: " + ex.GetType().Name + " - " + ex.Message);
            return AuthResult.Fail(AuthStatus.UnknownError, "修改密码失败: " + ex.Message);
        }
    }

    /// <summary>Updates nickname with dual sync (auth metadata & profiles table).</summary>
    public async Task<AuthResult> UpdateNicknameAsync(string newNickname, CancellationToken ct = default)
    {
        if (!IsAuthenticated || CurrentSession?.User == null)
            return AuthResult.Fail(AuthStatus.InvalidCredentials, "用户未登录，无法修改资料。");

        var cleanNickname = newNickname.Trim();
        if (string.IsNullOrEmpty(cleanNickname))
            return AuthResult.Fail(AuthStatus.UnknownError, "昵称不能为空。");

        // The user id is captured once and keys the profile row even if a refresh replaces the
        // session object.
        var userId = CurrentSession.User.Id;
        try
        {
            // 1. Update GoTrue auth user metadata, retrying once after a refresh if the token expired
            var metaPayload = new { data = new { nickname = cleanNickname } };
            // Auth metadata update; its final status is not checked, and only the profiles upsert
            // below decides success.
            var authResp = await SendWithFallbackAsync(HttpMethod.Put, "/auth/v1/user",
                    payload: metaPayload, bearerToken: CurrentSession.AccessToken, ct: ct).ConfigureAwait(false);
            
            // On 401 the session is refreshed once and the request resent with the new token; if
            // the refresh fails the original response is kept and the flow continues.
            if (authResp.StatusCode == HttpStatusCode.Unauthorized && !string.IsNullOrEmpty(CurrentSession.RefreshToken))
            {
                var refreshRes = await RefreshSessionAsync(ct).ConfigureAwait(false);
                if (refreshRes.IsSuccess)
                {
                    authResp.Dispose();
                    authResp = await SendWithFallbackAsync(HttpMethod.Put, "/auth/v1/user",
                        payload: metaPayload, bearerToken: CurrentSession.AccessToken, ct: ct).ConfigureAwait(false);
                }
            }
            authResp.Dispose();

            // 2. Upsert into profiles table with return=representation
            var profilePayload = new
            {
                id = userId,
                nickname = cleanNickname,
                email = CurrentSession.User.Email,
                updated_at = DateTimeOffset.UtcNow
            };
            // POST with Prefer merge-duplicates makes PostgREST upsert on the primary key, and
            // return=representation sends back the stored rows as a JSON array.
            using var profileResp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/profiles",
                payload: profilePayload, bearerToken: CurrentSession.AccessToken, ct: ct, configureRequest: req =>
                {
                    req.Headers.Add("Prefer", "resolution=merge-duplicates,return=representation");
                }).ConfigureAwait(false);

            if (!profileResp.IsSuccessStatusCode)
            {
                var body = await profileResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                App.Log($"(auth) Profile update failed (HTTP {(int)profileResp.StatusCode}): {body}");
                return MapError(profileResp.StatusCode, body);
            }

            var respContent = await profileResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // A null or empty array leads to a locally built profile holding the values just sent.
            var updatedRows = JsonSerializer.Deserialize<List<UserProfile>>(respContent, JsonOpts);
            if (updatedRows != null && updatedRows.Count > 0)
            {
                CurrentProfile = updatedRows[0];
            }
            else
            {
                CurrentProfile = new UserProfile
                {
                    Id = userId,
                    Nickname = cleanNickname,
                    Email = CurrentSession.User.Email,
                    UpdatedAt = DateTimeOffset.UtcNow
                };
            }

            // Update local session wrapper too
            CurrentSession.User.UserMetadata ??= new Dictionary<string, object>();
            // The in-memory user metadata is updated to match, so the cached user reflects the new
            // nickname without a reload.
            CurrentSession.User.UserMetadata["nickname"] = cleanNickname;

            NotifyAuthState();
            return AuthResult.Ok("昵称更新成功。", CurrentSession.User, CurrentSession, CurrentProfile, CurrentMembership);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return AuthResult.Fail(AuthStatus.Timeout, "请求超时，请稍后重试。");
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Net.Sockets.SocketException)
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

    /// <summary>Queries current membership using PostgREST RPC.</summary>
    public async Task<MembershipStatus?> GetMembershipAsync(CancellationToken ct = default)
    {
        // Calls the get_my_membership RPC with the current token and, on success, stores the
        // result in CurrentMembership stamped with the local check time. Returns null for no
        // session, any failure status or any exception, leaving CurrentMembership as it was.
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken))
            return null;

        try
        {
            // An empty object serializes to {}, the body for a PostgREST function call without
            // arguments.
            var body = new { };
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/get_my_membership",
                payload: body, bearerToken: CurrentSession.AccessToken, ct: ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                // Retry once with refresh token if token expired
                if (resp.StatusCode == HttpStatusCode.Unauthorized && !string.IsNullOrEmpty(CurrentSession.RefreshToken))
                {
                    // A refresh rejected by the server signs out; on success the retry uses the
                    // refreshed CurrentSession token.
                    var refreshRes = await RefreshSessionAsync(ct).ConfigureAwait(false);
                    if (refreshRes.IsSuccess)
                    {
                        using var retryResp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/get_my_membership",
                            payload: body, bearerToken: CurrentSession.AccessToken, ct: ct).ConfigureAwait(false);
                        if (retryResp.IsSuccessStatusCode)
                        {
                            var retryContent = await retryResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                            var retryMembership = JsonSerializer.Deserialize<MembershipStatus>(retryContent, JsonOpts);
                            if (retryMembership != null)
                            {
                                retryMembership.CheckedAtLocal = DateTimeOffset.Now;
                                CurrentMembership = retryMembership;
                                return retryMembership;
                            }
                        }
                    }
                }
                return null;
            }

            var respContent = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var membership = JsonSerializer.Deserialize<MembershipStatus>(respContent, JsonOpts);
            if (membership != null)
            {
                // CheckedAtLocal records when this client saw the state, in local time.
                membership.CheckedAtLocal = DateTimeOffset.Now;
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
    /// Runs from the hourly timer and on resume. A null result, such as an offline failure, changes
    /// nothing; only an explicit expired or suspended state signs out, and an active one re-arms
    /// the expiry timer with fresh data.
    /// </summary>
    private async Task CheckMembershipPeriodicAsync()
    {
        if (!IsAuthenticated || CurrentSession == null) return;
        try
        {
            var membership = await GetMembershipAsync().ConfigureAwait(false);
            if (membership == null) return;

            if (string.Equals(membership.State, "expired", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(membership.State, "suspended", StringComparison.OrdinalIgnoreCase))
            {
                App.Log($"(auth) Periodic check found membership state: {membership.State}. Signing out.");
                await SignOutAsync(revokeRemote: false).ConfigureAwait(false);
            }
            else if (membership.IsActive)
            {
                ScheduleExpiryTimer(membership);
            }
        }
        catch (Exception ex)
        {
            App.Log("(auth) Periodic membership check error: " + ex.Message);
        }
    }

    /// <summary>
    /// Disposes the old timer before deciding, so a null or undated membership simply cancels
    /// expiry tracking.
    /// </summary>
    private void ScheduleExpiryTimer(MembershipStatus? membership)
    {
        _expiryTimer?.Dispose();
        _expiryTimer = null;
        if (membership == null || !membership.ExpiresAt.HasValue) return;

        // When the remaining time is zero or negative, expiry handling starts at once without a
        // timer.
        var remaining = membership.Remaining;
        if (remaining <= TimeSpan.Zero)
        {
            _ = HandleExpiryAsync();
            return;
        }

        // Schedule timer for max 24 days so integer Timers don't overflow
        var nextCheck = remaining < TimeSpan.FromDays(24) ? remaining : TimeSpan.FromDays(24);
        // One-shot: a membership with 40 days left fires after 24 days, HandleExpiryAsync re-reads
        // the membership and, if still active, schedules the remaining 16 days.
        _expiryTimer = new Timer(async _ => await HandleExpiryAsync().ConfigureAwait(false), null, nextCheck, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Confirms with the server before acting: an active membership re-arms the timer, while an
    /// inactive one or a null result from a failed request signs out locally.
    /// </summary>
    private async Task HandleExpiryAsync()
    {
        // Skips when the session was already signed out or never validated.
        if (!IsAuthenticated) return;
        var membership = await GetMembershipAsync().ConfigureAwait(false);
        if (membership != null && membership.IsActive)
        {
            ScheduleExpiryTimer(membership);
            return;
        }

        App.Log("(auth) Beta membership expired. Signing out locally.");
        await SignOutAsync(revokeRemote: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads the profiles row for the user into CurrentProfile. A failed request or missing row
    /// falls back to a profile built from the session user's email and nickname; an exception keeps
    /// any profile already loaded and builds one only when none exists.
    /// </summary>
    private async Task FetchProfileAsync(string? userId, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(userId) || CurrentSession == null) return;
        try
        {
            // The PostgREST filter id=eq.<value> selects the user's row; the id is URL-escaped.
            using var resp = await SendWithFallbackAsync(HttpMethod.Get, "/rest/v1/profiles?id=eq." + Uri.EscapeDataString(userId) + "&select=*",
                bearerToken: CurrentSession.AccessToken, ct: ct).ConfigureAwait(false);

            if (resp.IsSuccessStatusCode)
            {
                var respContent = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var profileList = JsonSerializer.Deserialize<List<UserProfile>>(respContent, JsonOpts);
                if (profileList != null && profileList.Count > 0)
                {
                    CurrentProfile = profileList[0];
                    return;
                }
            }
            
            // Fallback to session metadata if table fetch failed or row missing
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

    /// <summary>Checks server-side is_admin flag via PostgREST RPC. Returns false on any failure.</summary>
    public async Task<bool> CheckIsAdminAsync(CancellationToken ct = default)
    {
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken))
            return false;

        try
        {
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/admin_check_is_admin",
                payload: new { }, bearerToken: CurrentSession.AccessToken, ct: ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                App.Log($"(auth-admin) CheckIsAdmin failed HTTP {(int)resp.StatusCode}: {body}");
                return false;
            }
            // The RPC answers with a bare JSON boolean, whose text true or false bool.TryParse
            // accepts; any other body, status or exception gives false.
            return bool.TryParse(body.Trim(), out var result) && result;
        }
        catch (Exception ex)
        {
            App.Log($"(auth-admin) CheckIsAdmin error: {ex.Message}");
            return false;
        }
    }

    /// <summary>Fetches admin dashboard aggregate statistics via RPC (admin role required server-side).</summary>
    public async Task<AdminStatsResult?> AdminGetStatsAsync(CancellationToken ct = default)
    {
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken))
            return null;

        try
        {
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/admin_query_stats",
                payload: new { }, bearerToken: CurrentSession.AccessToken, ct: ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                App.Log($"(auth-admin) AdminGetStats failed HTTP {(int)resp.StatusCode}: {body}");
                return null;
            }

            AdminStatsResult? stats;
            // The RPC may answer with a single object or with an array of rows; for an array the
            // first element is used. Example: [] yields null and is logged as an empty payload.
            if (!body.TrimStart().StartsWith('['))
            {
                stats = JsonSerializer.Deserialize<AdminStatsResult>(body, JsonOpts);
            }
            else
            {
                var statsList = JsonSerializer.Deserialize<List<AdminStatsResult>>(body, JsonOpts);
                stats = statsList?.FirstOrDefault();
            }

            if (stats == null)
            {
                App.Log($"(auth-admin) AdminGetStats returned empty payload: {body}");
            }
            return stats;
        }
        catch (Exception ex)
        {
            App.Log($"(auth-admin) AdminGetStats error: {ex.Message}");
            return null;
        }
    }

    /// <summary>Generates a batch of membership codes via RPC (admin role required).</summary>
    public async Task<List<AdminGeneratedCode>> AdminGenerateCodesAsync(int count, int durationDays, string? batchLabel = null, CancellationToken ct = default)
    {
        // An empty list doubles as the failure result, so callers cannot tell an error from zero
        // generated codes.
        var result = new List<AdminGeneratedCode>();
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken))
            return result;

        try
        {
            // A blank label is sent as JSON null rather than an empty string; count and duration
            // go to the server unchecked.
            var body = new { p_count = count, p_duration_days = durationDays, p_batch_label = string.IsNullOrWhiteSpace(batchLabel) ? null : batchLabel.Trim() };
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/admin_generate_codes",
                payload: body, bearerToken: CurrentSession.AccessToken, ct: ct).ConfigureAwait(false);
            var bodyStr = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                App.Log($"(auth-admin) AdminGenerateCodes failed HTTP {(int)resp.StatusCode}: {bodyStr}");
                return result;
            }
            return JsonSerializer.Deserialize<List<AdminGeneratedCode>>(bodyStr, JsonOpts) ?? result;
        }
        catch (Exception ex)
        {
            App.Log($"(auth-admin) AdminGenerateCodes error: {ex.Message}");
            return result;
        }
    }

    /// <summary>Lists membership codes via RPC (admin role required).</summary>
    public async Task<List<AdminCodeItem>> AdminListCodesAsync(int limit = 100, int offset = 0, CancellationToken ct = default)
    {
        // Returns one page of codes, with limit and offset passed straight to the RPC; errors give
        // an empty list.
        var result = new List<AdminCodeItem>();
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken))
            return result;

        try
        {
            var payload = new { p_limit = limit, p_offset = offset };
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/admin_list_codes",
                payload: payload, bearerToken: CurrentSession.AccessToken, ct: ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                App.Log($"(auth-admin) AdminListCodes failed HTTP {(int)resp.StatusCode}: {body}");
                return result;
            }
            var list = JsonSerializer.Deserialize<List<AdminCodeItem>>(body, JsonOpts);
            if (list != null)
            {
                // Every item gets the same local timestamp for this fetch.
                var now = DateTimeOffset.Now;
                foreach (var item in list) item.CheckedAtLocal = now;
                return list;
            }
            return result;
        }
        catch (Exception ex)
        {
            App.Log($"(auth-admin) AdminListCodes error: {ex.Message}");
            return result;
        }
    }

    /// <summary>Disables a membership code by hint.</summary>
    public async Task<bool> AdminDisableCodeAsync(string hint, string reason = "管理员后台作废", CancellationToken ct = default)
    {
        // Success needs both a 2xx status and a body that parses as true; a false answer from the
        // RPC is reported the same as a failure.
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken))
            return false;

        try
        {
            var body = new { p_hint = hint.Trim(), p_reason = reason };
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/admin_disable_code_by_hint",
                payload: body, bearerToken: CurrentSession.AccessToken, ct: ct).ConfigureAwait(false);
            var bodyStr = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                App.Log($"(auth-admin) AdminDisableCode failed HTTP {(int)resp.StatusCode}: {bodyStr}");
                return false;
            }
            return bool.TryParse(bodyStr.Trim(), out var r) && r;
        }
        catch (Exception ex)
        {
            App.Log($"(auth-admin) AdminDisableCode error: {ex.Message}");
            return false;
        }
    }

    /// <summary>Updates the duration of a code by hint.</summary>
    public async Task<bool> AdminUpdateCodeDurationAsync(string hint, int newDuration, CancellationToken ct = default)
    {
        // Same success rule as AdminDisableCodeAsync: a 2xx status and a literal true body.
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken))
            return false;

        try
        {
            var body = new { p_hint = hint.Trim(), p_new_duration = newDuration };
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/admin_update_code_duration",
                payload: body, bearerToken: CurrentSession.AccessToken, ct: ct).ConfigureAwait(false);
            var bodyStr = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                App.Log($"(auth-admin) AdminUpdateCodeDuration failed HTTP {(int)resp.StatusCode}: {bodyStr}");
                return false;
            }
            return bool.TryParse(bodyStr.Trim(), out var r) && r;
        }
        catch (Exception ex)
        {
            App.Log($"(auth-admin) AdminUpdateCodeDuration error: {ex.Message}");
            return false;
        }
    }

    /// <summary>Extends a code or a user's membership by adding days.</summary>
    public async Task<bool> AdminExtendCodeOrUserAsync(string hint, int addedDays, CancellationToken ct = default)
    {
        // Unlike the other admin calls, success is read from an ok boolean inside a JSON object.
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken))
            return false;

        try
        {
            var body = new { p_hint = hint.Trim(), p_added_days = addedDays };
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/admin_extend_code_or_user",
                payload: body, bearerToken: CurrentSession.AccessToken, ct: ct).ConfigureAwait(false);
            var bodyStr = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                App.Log($"(auth-admin) AdminExtendCodeOrUser failed HTTP {(int)resp.StatusCode}: {bodyStr}");
                return false;
            }
            // If the body is not an object or ok is not a boolean, JsonDocument throws and the
            // catch returns false.
            using var doc = JsonDocument.Parse(bodyStr);
            return doc.RootElement.TryGetProperty("ok", out var okProp) && okProp.GetBoolean();
        }
        catch (Exception ex)
        {
            App.Log($"(auth-admin) AdminExtendCodeOrUser error: {ex.Message}");
            return false;
        }
    }

    /// <summary>Grants a membership to a registered user by email address (admin role required).</summary>
    public async Task<bool> AdminGrantMembershipByEmailAsync(string email, int durationDays, string note = "管理员后台赠送", CancellationToken ct = default)
    {
        // Success is judged by status code alone; the body is read only to log failures.
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken))
            return false;

        try
        {
            var body = new { p_email = email.Trim(), p_duration_days = durationDays, p_note = note };
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/admin_grant_membership_by_email",
                payload: body, bearerToken: CurrentSession.AccessToken, ct: ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                var bodyStr = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                App.Log($"(auth-admin) AdminGrantMembership failed HTTP {(int)resp.StatusCode}: {bodyStr}");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            App.Log($"(auth-admin) AdminGrantMembership error: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns a valid cached membership for the signed-in user while it is still inside its offline grace window.
    /// </summary>
    public MembershipStatus? GetOfflineGraceMembership()
    {
        // Makes no network call; it needs only a session with a user id, even an unvalidated one,
        // and leaves the grace-window rules to the entitlement cache.
        var userId = CurrentSession?.User?.Id;
        if (string.IsNullOrEmpty(userId)) return null;
        return _entitlementCache.TryGetValidOfflineMembership(userId);
    }

    /// <summary>Registers the current device and checks active device count against the limit. Returns null on any error.</summary>
    public async Task<DeviceVerifyResult?> RegisterCurrentDeviceAsync(int maxDevices = 3, CancellationToken ct = default)
    {
        // Registers this machine through an RPC, passing maxDevices along with the id, name and OS
        // version from DeviceIdentityService.Current.
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken)) return null;
        try
        {
            var device = DeviceIdentityService.Current;
            var payload = new
            {
                p_device_id = device.DeviceId,
                p_device_name = device.DeviceName,
                p_os_version = device.OsVersion,
                p_max_devices = maxDevices,
            };
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/register_or_verify_device",
                payload: payload, bearerToken: CurrentSession.AccessToken, ct: ct).ConfigureAwait(false);
            
            // Example: a 404 with maxDevices 3 yields Ok, DeviceCount 1 and MaxDevices 3.
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                // RPC not found on server. Fail-open by returning success.
                return new DeviceVerifyResult { Ok = true, DeviceCount = 1, MaxDevices = maxDevices };
            }

            // Any other failure status, exception or unparseable body yields null, and callers
            // cannot tell these apart.
            if (!resp.IsSuccessStatusCode) return null;
            
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return JsonSerializer.Deserialize<DeviceVerifyResult>(json, JsonOpts);
        }
        catch { return null; }
    }

    /// <summary>Lists devices bound to the current account.</summary>
    public async Task<List<BoundDeviceInfo>> ListMyDevicesAsync(CancellationToken ct = default)
    {
        // Every failure returns a new empty list rather than null.
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken)) return new List<BoundDeviceInfo>();
        try
        {
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/list_my_devices",
                payload: new { }, bearerToken: CurrentSession.AccessToken, ct: ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return new List<BoundDeviceInfo>();
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return JsonSerializer.Deserialize<List<BoundDeviceInfo>>(json, JsonOpts) ?? new List<BoundDeviceInfo>();
        }
        catch { return new List<BoundDeviceInfo>(); }
    }

    /// <summary>Revokes a registered device by device ID.</summary>
    public async Task<bool> RevokeDeviceAsync(string deviceId, CancellationToken ct = default)
    {
        // A blank device id is rejected locally; success needs a 2xx status and a literal true
        // body.
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken) || string.IsNullOrWhiteSpace(deviceId)) return false;
        try
        {
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/revoke_user_device",
                payload: new { p_device_id = deviceId.Trim() }, bearerToken: CurrentSession.AccessToken, ct: ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return false;
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return bool.TryParse(json.Trim(), out var r) && r;
        }
        catch { return false; }
    }

    /// <summary>Redeems a membership code and refreshes the user's entitlement.</summary>
    public async Task<RedeemCodeResult> RedeemCodeAsync(string code, CancellationToken ct = default)
    {
        if (CurrentSession == null || string.IsNullOrEmpty(CurrentSession.AccessToken))
            return new RedeemCodeResult { Ok = false, Message = "请先登录后再兑换会员码。" };

        if (string.IsNullOrWhiteSpace(code))
            return new RedeemCodeResult { Ok = false, Message = "请输入有效的会员码。" };

        try
        {
            var payload = new { p_code = code.Trim() };
            using var resp = await SendWithFallbackAsync(HttpMethod.Post, "/rest/v1/rpc/redeem_membership_code",
                payload: payload, bearerToken: CurrentSession.AccessToken, ct: ct).ConfigureAwait(false);
            
            // HTTP failures produce a message with the status number; business failures come from
            // the server's own Ok and Message fields.
            if (!resp.IsSuccessStatusCode)
            {
                var errBody = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                App.Log($"(auth) RedeemCode failed HTTP {(int)resp.StatusCode}: {errBody}");
                return new RedeemCodeResult { Ok = false, Message = $"兑换请求失败（HTTP {(int)resp.StatusCode}），请稍后重试。" };
            }

            var respBody = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var res = JsonSerializer.Deserialize<RedeemCodeResult>(respBody, JsonOpts)
                      ?? new RedeemCodeResult { Ok = false, Message = "无法解析兑换结果。" };

            // After a successful redemption the membership is re-read so CurrentMembership, the
            // offline cache and the expiry timer reflect the new term; NotifyAuthState fires even
            // if that re-read failed.
            if (res.Ok)
            {
                // Sync membership to the cloud state right away
                var newMembership = await GetMembershipAsync(ct).ConfigureAwait(false);
                if (newMembership != null)
                {
                    // Cache save and timer rescheduling need a user id; without one only
                    // CurrentMembership changes.
                    if (!string.IsNullOrEmpty(CurrentSession.User?.Id))
                    {
                        _entitlementCache.Save(CurrentSession.User.Id, newMembership);
                        ScheduleExpiryTimer(newMembership);
                    }
                }
                NotifyAuthState();
            }

            return res;
        }
        catch (Exception ex)
        {
            // Any exception, including a timeout or cancellation, becomes a failed result carrying
            // the exception message.
            return new RedeemCodeResult { Ok = false, Message = "兑换失败：" + ex.Message };
        }
    }

    /// <summary>Disposes HTTP client resources properly.</summary>
    public void Dispose()
    {
        // Idempotent through _isDisposed.
        if (_isDisposed) return;
        _isDisposed = true;

        // Both timers are stopped first so no new membership check starts while the clients are
        // released.
        _periodicCheckTimer?.Dispose();
        _expiryTimer?.Dispose();
        try
        {
            // SystemEvents and NetworkChange are static, so their handler lists hold a reference
            // to this instance; unsubscribing lets it be collected.
            Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        }
        catch
        {
        }

        try
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
        }
        catch
        {
        }

        // Only clients created by this instance are disposed; the null check covers a missing
        // direct client.
        if (_ownsHttpClient) _httpClient.Dispose();
        if (_ownsDirectHttpClient) _directHttpClient?.Dispose();
    }
}
