// STAND-IN, not the real service. A small local server that plays the hosted account backend for
// the HTTP calls src/Services/Account/SupabaseAuthService.cs makes (/auth/v1/* and /rest/v1/*).
// It keeps the accounts that sign up in memory, "mails" verification codes to its console,
// checks passwords and issues tokens. As a licence server it ALWAYS refuses membership:
// get_my_membership answers no active membership, admin_check_is_admin answers false,
// redeem_membership_code fails and every other rpc is refused. It listens on 127.0.0.1 only.
// Start: dotnet run --project stubs/AccountServer [port]   (default 54321, as in src/supabase.json)

using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace AccountServer;

public static class Program
{
    public static void Main(string[] args)
    {
        using var server = StandInAccountServer.Start(args.Length > 0 ? int.Parse(args[0]) : 54321);
        Console.WriteLine($"Stand-in account server on {server.BaseUrl} (membership always refused). Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
    }
}

public sealed class StandInAccountServer : IDisposable
{
    private sealed class Account
    {
        public string Id { get; } = Guid.NewGuid().ToString();
        public required string Email { get; init; }
        public byte[] Salt { get; } = RandomNumberGenerator.GetBytes(16);
        public byte[] Hash { get; set; } = [];
        public bool Confirmed { get; set; }
        public string? Nickname { get; set; }
        public string? Code { get; set; }
    }

    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Account> _accessTokens = new();
    private readonly ConcurrentDictionary<string, Account> _refreshTokens = new();

    public string BaseUrl { get; }

    private StandInAccountServer(int port)
    {
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
    }

    /// <summary>Starts listening; port 0 takes a free loopback port.</summary>
    public static StandInAccountServer Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var server = new StandInAccountServer(port);
        server._listener.Start();
        _ = Task.Run(server.LoopAsync);
        return server;
    }

    /// <summary>The last code "mailed" to this address (the stand-in sends no mail).</summary>
    public string? LastCodeFor(string email) => _accounts.TryGetValue(email.Trim(), out var a) ? a.Code : null;

    public void Dispose() => _listener.Close();

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            (int status, JsonNode? body) answer;
            try { answer = Handle(ctx.Request); }
            catch (Exception ex) { answer = (500, Error("unexpected_failure", ex.Message)); }
            ctx.Response.StatusCode = answer.status;
            if (answer.body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(answer.body.ToJsonString());
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(bytes);
            }
            ctx.Response.Close();
        }
    }

    private (int, JsonNode?) Handle(HttpListenerRequest req)
    {
        // Any non-empty apikey header is accepted here, whatever its value; the hosted auth
        // service rejects a key that does not belong to its project.
        if (string.IsNullOrEmpty(req.Headers["apikey"])) return (401, Error("no_api_key", "No API key found in request"));
        var body = req.HasEntityBody ? JsonNode.Parse(req.InputStream) : null;
        var route = req.HttpMethod + " " + req.Url!.AbsolutePath;
        var bearer = req.Headers["Authorization"]?.Replace("Bearer ", "", StringComparison.OrdinalIgnoreCase);
        var email = ((string?)body?["email"])?.Trim() ?? "";
        switch (route)
        {
            case "POST /auth/v1/signup": return SignUp(email, (string?)body?["password"] ?? "");
            case "POST /auth/v1/resend":
            case "POST /auth/v1/recover":
                if (_accounts.TryGetValue(email, out var known)) Mail(known);
                return (200, new JsonObject());
            case "POST /auth/v1/verify":
                // The body's type field is ignored, and a code stays valid until it is used or
                // replaced by a new Mail call, unlike the hosted auth service, which checks the
                // type and lets codes lapse after a while.
                if (!_accounts.TryGetValue(email, out var a) || a.Code == null || a.Code != (string?)body?["token"])
                    return (403, Error("otp_expired", "Token has expired or is invalid"));
                a.Code = null;
                a.Confirmed = true;
                return (200, Issue(a));
            case "POST /auth/v1/token" when req.QueryString["grant_type"] == "refresh_token":
                return _refreshTokens.TryRemove((string?)body?["refresh_token"] ?? "", out var r)
                    ? (200, Issue(r)) : (400, Error("refresh_token_not_found", "Invalid Refresh Token"));
            case "POST /auth/v1/token":
                if (!_accounts.TryGetValue(email, out var p) || !p.Hash.SequenceEqual(HashOf((string?)body?["password"] ?? "", p.Salt)))
                    return (400, Error("invalid_credentials", "Invalid login credentials"));
                return p.Confirmed ? (200, Issue(p)) : (400, Error("email_not_confirmed", "Email not confirmed"));
        }

        if (bearer == null || !_accessTokens.TryGetValue(bearer, out var user)) return (401, Error("bad_jwt", "invalid JWT"));
        switch (route)
        {
            case "POST /auth/v1/logout":
                foreach (var t in _accessTokens.Where(kv => kv.Value == user).Concat(_refreshTokens.Where(kv => kv.Value == user)).ToList())
                {
                    _accessTokens.TryRemove(t.Key, out _);
                    _refreshTokens.TryRemove(t.Key, out _);
                }
                return (204, null);
            case "GET /auth/v1/user": return (200, UserJson(user));
            case "PUT /auth/v1/user":
                if ((string?)body?["password"] is { } password)
                {
                    if (password.Length < 8) return (422, Error("weak_password", "Password should be at least 8 characters"));
                    user.Hash = HashOf(password, user.Salt);
                }
                user.Nickname = (string?)body?["data"]?["nickname"] ?? user.Nickname;
                return (200, UserJson(user));
            case "GET /rest/v1/profiles":
                return (200, req.QueryString["id"] == "eq." + user.Id ? new JsonArray(ProfileJson(user)) : new JsonArray());
            case "POST /rest/v1/profiles":
                user.Nickname = (string?)body?["nickname"] ?? user.Nickname;
                return (201, new JsonArray(ProfileJson(user)));
            case "POST /rest/v1/rpc/get_my_membership":
                return (200, new JsonObject { ["state"] = "none", ["tier"] = null, ["expires_at"] = null, ["server_now"] = DateTimeOffset.UtcNow });
            case "POST /rest/v1/rpc/admin_check_is_admin": return (200, JsonValue.Create(false));
            case "POST /rest/v1/rpc/redeem_membership_code":
                return (200, new JsonObject { ["ok"] = false, ["message"] = "会员码无效（本地替身服务不发放会员）。" });
        }
        return route.StartsWith("POST /rest/v1/rpc/", StringComparison.Ordinal)
            ? (403, new JsonObject { ["code"] = "42501", ["message"] = "permission denied" })
            : (404, Error("not_found", "No such route"));
    }

    private (int, JsonNode?) SignUp(string email, string password)
    {
        if (!email.Contains('@')) return (422, Error("validation_failed", "Unable to validate email address"));
        if (password.Length < 8) return (422, Error("weak_password", "Password should be at least 8 characters"));
        var account = _accounts.GetOrAdd(email, e => new Account { Email = e });
        if (account.Confirmed) return (422, Error("user_already_exists", "User already registered"));
        account.Hash = HashOf(password, account.Salt);
        Mail(account);
        return (200, UserJson(account));
    }

    private static void Mail(Account account)
    {
        account.Code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        Console.WriteLine($"[mail] to {account.Email}: code {account.Code}");
    }

    private JsonObject Issue(Account account)
    {
        // Tokens are random hex strings, not signed JWTs, so a client cannot read claims from them
        // as it can from the hosted service's tokens. Access tokens also never expire here,
        // although the reply states expires_in 3600.
        var access = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _accessTokens[access] = account;
        _refreshTokens[refresh] = account;
        return new JsonObject
        {
            ["access_token"] = access, ["refresh_token"] = refresh, ["token_type"] = "bearer",
            ["expires_in"] = 3600, ["expires_at"] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(),
            ["user"] = UserJson(account)
        };
    }

    private static byte[] HashOf(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    private static JsonObject UserJson(Account a) => new()
    {
        ["id"] = a.Id, ["email"] = a.Email, ["user_metadata"] = new JsonObject { ["nickname"] = a.Nickname },
        ["identities"] = new JsonArray(new JsonObject { ["provider"] = "email" })
    };

    private static JsonObject ProfileJson(Account a) => new() { ["id"] = a.Id, ["email"] = a.Email, ["nickname"] = a.Nickname };

    private static JsonObject Error(string code, string message) => new() { ["error_code"] = code, ["msg"] = message };
}
