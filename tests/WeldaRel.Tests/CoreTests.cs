/*
 * Tests the session handoff from Hub to game, the local login callback listener and reading a
 * stored machine activation. HubSessionBroker serves the current tokens on a localhost port,
 * guarded by a key, and passes both to the game as launch arguments. HubSessionHandoff reads those
 * arguments, fetches the tokens once and reads the account subject from the id token. The login
 * server listens on one port picked from a range and waits for a /callback request that carries
 * either tokens or an error.
 */
using System.Net;
using WeldaRel.Core;

namespace WeldaRel.Tests;

public class CoreTests
{
    static readonly Json Json = new();
    /// <summary>
    /// Api.Jwt("user-9") gives an id token whose subject AccountSubject reads back as user-9. The
    /// refresh token r and the one-hour expiry are also checked after the handoff.
    /// </summary>
    static readonly VDSTokens Tokens = new() { IdToken = Api.Jwt("user-9"), AccessToken = "a", RefreshToken = "r", ExpiresAt = DateTime.UtcNow.AddHours(1) };

    /// <summary>
    /// Posts to the broker's /session route with the given key in the X-VDS-Handoff header, as a
    /// game holding a right or wrong key would.
    /// </summary>
    static Task<ApiResponse> Post(int port, string key) => new HttpTransport().SendAsync(new ApiRequest
    { Method = "POST", Url = $"http://localhost:{port}/session", Body = "{}", Headers = new() { ["X-VDS-Handoff"] = key } }, default);

    [Fact]
    public async Task J23_TheGameReceivesTheHubSessionOnceAndAWrongKeyIsRefused()
    {
        using var broker = new HubSessionBroker(() => Task.FromResult(Tokens), Json);
        var args = broker.LaunchArguments.Split(' ');
        Assert.True(HubSessionHandoff.IsHubLaunch(args));

        // A key of 64 zeros gets 403. The refusal does not use up the single handoff, because the
        // real receive that follows still succeeds.
        Assert.Equal(403, (await Post(broker.Port, new string('0', 64))).StatusCode);
        var received = await HubSessionHandoff.ReceiveAsync(args, new HttpTransport(), Json, Json, default);
        Assert.Equal(("user-9", "r"), (HubSessionHandoff.AccountSubject(received, Json), received.RefreshToken));
        Assert.InRange(received.ExpiresAt, DateTime.UtcNow.AddMinutes(58), DateTime.UtcNow.AddMinutes(61));
        // Completion finishes after the one handoff, and a second receive with the same arguments
        // then fails.
        await broker.Completion;
        await Assert.ThrowsAnyAsync<Exception>(() => HubSessionHandoff.ReceiveAsync(args, new HttpTransport(), Json, Json, default));
    }

    [Fact]
    public async Task HandoffRefusesBadArgumentsSignedOutLaunchesAndExpiredBrokers()
    {
        // A signed-out launch gives null rather than an error. Port 80 is refused even with a
        // 64-character key, and the three-character key xyz is refused even on port 5000.
        Assert.Null(await HubSessionHandoff.ReceiveAsync(["--vds-hub-signed-out"], new HttpTransport(), Json, Json, default));
        await Assert.ThrowsAsync<ArgumentException>(() => HubSessionHandoff.ReceiveAsync(["--vds-hub-port", "80", "--vds-hub-key", new string('a', 64)], new HttpTransport(), Json, Json, default));
        await Assert.ThrowsAsync<ArgumentException>(() => HubSessionHandoff.ReceiveAsync(["--vds-hub-port", "5000", "--vds-hub-key", "xyz"], new HttpTransport(), Json, Json, default));
        Assert.Null(HubSessionHandoff.AccountSubject(new VDSTokens { IdToken = "not-a-jwt" }, Json));

        // A broker with a 200 ms lifetime completes by itself without any handoff, and its
        // arguments stop working after that.
        using var expired = new HubSessionBroker(() => Task.FromResult(Tokens), Json, TimeSpan.FromMilliseconds(200));
        await expired.Completion.WaitAsync(TimeSpan.FromSeconds(10));
        await Assert.ThrowsAnyAsync<Exception>(() => HubSessionHandoff.ReceiveAsync(expired.LaunchArguments.Split(' '), new HttpTransport(), Json, Json, default));

        // When the token source returns nothing, the right key gets 401 instead of tokens.
        using var signedOut = new HubSessionBroker(() => Task.FromResult<VDSTokens>(null!), Json);
        Assert.Equal(401, (await Post(signedOut.Port, signedOut.Key)).StatusCode);
    }

    [Fact]
    public async Task TheLoginCallbackServerReturnsTheTokensOrAFailure()
    {
        // The id token i== keeps its trailing equals signs through query parsing. The error case
        // gives a failed result with the fixed message checked below.
        foreach (var (query, success) in new[] { ("id_token=i==&access_token=a&refresh_token=r&expires_in=90", true), ("error=denied", false) })
        {
            using var server = new HttpListenerLoginCallbackServer();
            var port = server.Start(49200, 49230);
            var wait = server.WaitForCallbackAsync(default);
            using var http = new HttpClient();
            // Only /callback is answered. Other paths get 404 and do not end the wait, since the
            // wait later returns the callback's result.
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"http://127.0.0.1:{port}/other")).StatusCode);
            await http.GetAsync($"http://127.0.0.1:{port}/callback?{query}");
            var result = await wait.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(success, result.Success);
            if (success) Assert.Equal(("i==", "r", 90), (result.IdToken, result.RefreshToken, result.ExpiresIn));
            else Assert.Equal("No token received", result.Error);
        }
    }

    [Fact]
    public async Task AnUnreadableStoredActivationIsReportedAndNotUsed()
    {
        // The stored activation is not JSON, so the client counts as not activated, reports the
        // activation as unreadable and hands out no tokens.
        var unreadable = new MachineLicenceClient(Api.Url, new HttpTransport(), Json, new MemoryStore { Value = "{not json" }, Json);
        Assert.False(unreadable.IsActivated);
        Assert.StartsWith("This PC could not read its activation", unreadable.CredentialError);
        Assert.Null(await unreadable.GetValidTokensAsync(default));
    }
}
