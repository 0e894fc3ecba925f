/*
 * Runs the account flows end to end against a StandInAccountServer started on a free loopback port
 * for each test. The SupabaseAuthService comes from Service and gets an in-memory session store, a
 * Network handler that can be switched off, and its own offline cache file in the temp folder.
 * Verification and reset codes are read back through LastCodeFor, because the server prints them
 * instead of sending them. The server never grants membership, so every sign-in is expected to end
 * unauthenticated with NoReservation. The last tests cover helpers that need no server: invite
 * codes, grace days, version comparison and installer hash checks.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using AccountServer;
using SydaFen.Services;
using SydaFen.Services.Account;

namespace SydaFen.Tests;

public class AccountTests
{
    /// <summary>
    /// Holds the session in a public field, so a test can see what the service saved or cleared and
    /// can plant a session as if an earlier run had stored it.
    /// </summary>
    private sealed class MemoryStore : ISecureSessionStore
    {
        public SupabaseSession? Saved;
        public Task SaveSessionAsync(SupabaseSession session, CancellationToken ct = default) { Saved = session; return Task.CompletedTask; }
        public Task<SupabaseSession?> LoadSessionAsync(CancellationToken ct = default) => Task.FromResult(Saved);
        public Task ClearSessionAsync(CancellationToken ct = default) { Saved = null; return Task.CompletedTask; }
    }

    /// <summary>
    /// Answers every request with 200 and the given bytes, whatever its URL, so the update download
    /// in the installer test needs no network.
    /// </summary>
    private sealed class BytesHandler(byte[] body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
    }

    /// <summary>The machine's network, which the tests can take down.</summary>
    private sealed class Network() : DelegatingHandler(new SocketsHttpHandler { UseProxy = false })
    {
        // While true, every request fails with HttpRequestException before it reaches the socket
        // handler, which is how the tests go offline. UseProxy is off so that loopback calls go
        // straight to the server.
        public bool Down;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Down ? Task.FromException<HttpResponseMessage>(new HttpRequestException("offline")) : base.SendAsync(request, ct);
    }

    /// <summary>
    /// Each service gets a new Guid-named cache file, so one test never sees another's offline
    /// entitlement. The anon key only has to be non-empty for the server.
    /// </summary>
    private static SupabaseAuthService Service(StandInAccountServer server, MemoryStore store, Network? network = null) => new(
        new SupabaseConfig { Url = server.BaseUrl, AnonKey = "test-key" }, store,
        new HttpClient(network ?? new Network()),
        new OfflineEntitlementCache(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin")));

    /// <summary>A verified account and the session an earlier run stored for it.</summary>
    private static async Task<SupabaseSession> StoredSessionAsync(StandInAccountServer server, SupabaseAuthService auth, string email)
    {
        // Signing up and verifying through the service leaves the store empty, because membership
        // is refused. The session is therefore fetched below by a direct password grant, whose
        // tokens never pass through the service.
        await auth.SignUpAsync(email, "password123", "md-abcd-efgh-jk23");
        await auth.VerifySignupCodeAsync(email, server.LastCodeFor(email)!);
        using var http = new HttpClient(new SocketsHttpHandler { UseProxy = false });
        http.DefaultRequestHeaders.Add("apikey", "test-key");
        var reply = await http.PostAsJsonAsync(server.BaseUrl + "/auth/v1/token?grant_type=password", new { email, password = "password123" });
        return (await reply.Content.ReadFromJsonAsync<SupabaseSession>())!;
    }

    [Fact]
    public async Task SignUpVerifyAndSignInEndWithoutMembership()
    {
        using var server = StandInAccountServer.Start();
        var store = new MemoryStore();
        using var auth = Service(server, store);
        var email = "user@example.test";

        // With nothing stored yet, restoring is expected to fail.
        var restored = await auth.RestoreSessionAsync();
        var signUp = await auth.SignUpAsync(email, "password123", "md-abcd-efgh-jk23");
        var verified = await auth.VerifySignupCodeAsync(email, server.LastCodeFor(email)!);
        var wrong = await auth.SignInAsync(email, "wrong-password");
        var signIn = await auth.SignInAsync(email, "password123");

        // The wrong password is answered with the server's invalid_credentials reply. Verification
        // and the correct sign-in both end in NoReservation, because get_my_membership always
        // answers state none. After that nothing stays authenticated and nothing stays stored.
        Assert.False(restored.IsSuccess);
        Assert.Equal(AuthStatus.PendingEmailVerification, signUp.Status);
        Assert.Equal(AuthStatus.NoReservation, verified.Status);
        Assert.Equal(AuthStatus.InvalidCredentials, wrong.Status);
        Assert.Equal(AuthStatus.NoReservation, signIn.Status);
        Assert.Equal(AuthRevocationReason.NoMembership, auth.LastRevocationReason);
        Assert.False(auth.IsAuthenticated);
        Assert.Null(store.Saved);
    }

    [Fact]
    public async Task StoredSessionIsRestoredWithoutMembershipAndRefusedWhenTooOld()
    {
        using var server = StandInAccountServer.Start();
        var store = new MemoryStore();
        using var auth = Service(server, store);
        var session = await StoredSessionAsync(server, auth, "user@example.test");

        // The same session object is planted twice. The second time, RememberedAtUtc lies 8 days
        // back, and that is expected to be refused as RememberedLoginExpired, with the store
        // cleared.
        store.Saved = session;
        var valid = await auth.RestoreSessionAsync();
        var reason = auth.LastRevocationReason;
        session.RememberedAtUtc = DateTimeOffset.UtcNow.AddDays(-8);
        store.Saved = session;
        var tooOld = await auth.RestoreSessionAsync();

        Assert.Equal(AuthStatus.NoReservation, valid.Status);
        Assert.Equal(AuthRevocationReason.NoMembership, reason);
        Assert.Equal(AuthStatus.SessionExpired, tooOld.Status);
        Assert.Equal(AuthRevocationReason.RememberedLoginExpired, auth.LastRevocationReason);
        Assert.False(auth.IsAuthenticated);
        Assert.Null(store.Saved);
    }

    [Fact]
    public async Task LapsedMembershipRefusesACodeAndSignOutRevokesTheToken()
    {
        using var server = StandInAccountServer.Start();
        var store = new MemoryStore();
        var network = new Network();
        using var auth = Service(server, store, network);
        var session = await StoredSessionAsync(server, auth, "user@example.test");
        // The membership is marked as having lapsed a day ago. With the network down, restoring
        // has to decide from the stored session alone: MembershipExpired is expected, yet
        // redeeming a code is still allowed.
        session.MembershipExpiresAtUtc = DateTimeOffset.UtcNow.AddDays(-1);

        store.Saved = session;
        network.Down = true;
        var offline = await auth.RestoreSessionAsync();
        var canRedeem = auth.CanRedeemCurrentSession;
        network.Down = false;
        // The server's redeem_membership_code always answers ok false with its fixed message,
        // which the Contains check below matches.
        var redeem = await auth.RedeemCodeAsync("MD-ABCD-EFGH-JK23");
        await auth.SignOutAsync();
        var signedOut = store.Saved;
        // Sign-out removed every token of this user from the server, so planting the old session
        // again makes its refresh fail with 400 "Invalid Refresh Token". The service is expected
        // to report that as UnknownError, carrying the server's message.
        store.Saved = session;
        var oldToken = await auth.RestoreSessionAsync();

        Assert.Equal(AuthStatus.MembershipExpired, offline.Status);
        Assert.True(canRedeem);
        Assert.False(redeem.Ok);
        Assert.Contains("会员码无效", redeem.Message);
        Assert.Null(signedOut);
        Assert.Equal(AuthStatus.UnknownError, oldToken.Status);
        Assert.Equal("Invalid Refresh Token", oldToken.Message);
        Assert.False(auth.IsAuthenticated);
    }

    [Fact]
    public async Task PasswordResetRefusesTheOldPasswordAndAcceptsTheNew()
    {
        using var server = StandInAccountServer.Start();
        var store = new MemoryStore();
        using var auth = Service(server, store);
        var email = "user@example.test";
        await auth.SignUpAsync(email, "password123", "md-abcd-efgh-jk23");
        await auth.VerifySignupCodeAsync(email, server.LastCodeFor(email)!);

        // The recover call mails a fresh code to the account. LastCodeFor then returns that code,
        // because the signup code was cleared when it was verified.
        var request = await auth.RequestPasswordResetAsync(email);
        var reset = await auth.ConfirmPasswordResetAsync(email, server.LastCodeFor(email)!, "new-password456");
        var oldPassword = await auth.SignInAsync(email, "password123");
        var newPassword = await auth.SignInAsync(email, "new-password456");

        Assert.True(request.IsSuccess);
        Assert.Equal(AuthStatus.NoReservation, reset.Status);
        Assert.Equal(AuthStatus.InvalidCredentials, oldPassword.Status);
        Assert.Equal(AuthStatus.NoReservation, newPassword.Status);
        Assert.False(auth.IsAuthenticated);
    }

    [Fact]
    public void InviteCodesNormalizeFormatAndMask()
    {
        // Normalize is expected to drop the prefix, spaces and dashes and to uppercase the rest. A
        // code with the letter O in place of a digit is expected to give null. MaskEmail turns
        // john.doe into j******e and turns a value without @ into ***.
        Assert.Equal("ABCDEFGHJK23", InviteCodeHelper.Normalize(" md-abcd efgh-jk23 "));
        Assert.Null(InviteCodeHelper.Normalize("ABCDEFGHJK2O"));
        Assert.Equal("MD-ABCD-EFGH-JK23", InviteCodeHelper.Format("ABCDEFGHJK23"));
        Assert.Equal("j******e@example.com", InviteCodeHelper.MaskEmail("john.doe@example.com"));
        Assert.Equal("***", InviteCodeHelper.MaskEmail("no-at-sign"));
    }

    [Fact]
    public void OfflineGraceIsTwoDaysForBetaAndSevenOtherwise()
    {
        // The BETA tier gets 2 offline days; any other tier, and no tier at all, gets 7.
        Assert.Equal(2, OfflineEntitlementCache.GetGraceDaysForTier("BETA"));
        Assert.Equal(7, OfflineEntitlementCache.GetGraceDaysForTier("pro"));
        Assert.Equal(7, OfflineEntitlementCache.GetGraceDaysForTier(null));
    }

    [Fact]
    public void NewerVersionIgnoresPrefixAndPrerelease()
    {
        // The v prefix and the -beta suffix are expected to be ignored. 2.3 and 2.3.0 count as
        // equal, so neither is newer. A version that does not parse, such as latest, is never
        // newer.
        Assert.True(AppUpdateService.IsNewerVersion("2.3.7", "v2.3.8-beta"));
        Assert.False(AppUpdateService.IsNewerVersion("2.3", "2.3.0"));
        Assert.False(AppUpdateService.IsNewerVersion("1.0.0", "latest"));
    }

    [Fact]
    public async Task InstallerIsKeptOnlyWhenItsSha256Matches()
    {
        // ToHexString gives uppercase hex of the SHA-256 of the four bytes that BytesHandler
        // serves. The download URL is never really fetched.
        var bytes = new byte[] { 1, 2, 3, 4 };
        var sha = Convert.ToHexString(SHA256.HashData(bytes));
        using var updater = new AppUpdateService(new HttpClient(new BytesHandler(bytes)));
        UpdateManifest Manifest(string hash) => new() { Version = "9.9.9", DownloadUrl = "https://updates.test/setup.exe", Sha256 = hash };

        var good = await updater.DownloadAndVerifyAsync(Manifest(sha));
        // A well-formed 64-character hash that differs from the data's is expected to fail with a
        // message naming SHA256. The three-character hash abc is expected to fail as well.
        var bad = await updater.DownloadAndVerifyAsync(Manifest(new string('0', 64)));
        var malformed = await updater.DownloadAndVerifyAsync(Manifest("abc"));

        Assert.True(good.Success);
        Assert.Equal(bytes, File.ReadAllBytes(good.InstallerPath!));
        Assert.False(bad.Success);
        Assert.Contains("SHA256", bad.Message);
        Assert.False(malformed.Success);
    }
}
