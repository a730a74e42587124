/*
 * Runs LauncherService end to end against the test depot behind Api. Api publishes builds, lets a
 * test replace any route and records request paths. The tests cover install, resumed and failed
 * downloads, delta updates, launching with the session handoff, offline grants, release
 * preferences, token refresh and Hub self-update. Results are read from StatusChanged events and
 * from files in the game folder.
 */
using System.Text.Json;
using WeldaRel.Core;
using WeldaRel.DepotCli;
using WeldaRel.Launcher.Services;

namespace WeldaRel.Tests;

public class LauncherServiceTests
{
    static readonly Json Json = new();

    /// <summary>
    /// Records each status change as (state, size text, message). The lock guards the list in case
    /// events are raised from more than one thread.
    /// </summary>
    static (List<(LauncherState State, string? Size, string? Message)> Log, LauncherService Launcher) Watch(LauncherService launcher)
    {
        var log = new List<(LauncherState, string?, string?)>();
        launcher.StatusChanged += (state, _, size, message) => { lock (log) log.Add((state, size, message)); };
        return (log, launcher);
    }

    /// <summary>
    /// Publishes the game from Api.Game plus one data file, as 1.0.0 by default, then installs it.
    /// The second value returned is the file the launched game writes its arguments to.
    /// </summary>
    static async Task<(LauncherService Launcher, string ArgsFile)> Installed(string version = "1.0.0")
    {
        var (game, args) = Api.Game();
        await Api.Publish(new() { ["VDSPro.exe"] = game, ["data/lessons.json"] = "[1]" }, version);
        var launcher = Api.Launcher();
        await launcher.StartDownloadAsync();
        return (launcher, args);
    }

    /// <summary>
    /// A small file is a single chunk, so its route ends in /chunk/ followed by the lowercase hex
    /// SHA-256 of its text.
    /// </summary>
    static string ChunkOf(string text) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    [Fact]
    public async Task J4_InstallDownloadsChunksAssemblesFilesAndWritesTheManifest()
    {
        Api.Reset();
        var (game, _) = Api.Game();
        await Api.Publish(new() { ["VDSPro.exe"] = game, ["data/lessons.json"] = "[1,2]" }, "1.0.0");
        // The first request for a chunk fails with a server error; the retry installs it.
        var path = "/api/depot/weldarel/chunk/" + ChunkOf("[1,2]");
        var chunk = Api.Routes[path];
        var failures = 1;
        // The counter starts at 1. The first call decrements it to 0 and gets 500; every later
        // call goes below 0 and reaches the real route. Interlocked keeps this correct if requests
        // run in parallel.
        Api.Routes[path] = request => Interlocked.Decrement(ref failures) >= 0 ? (500, []) : chunk(request);
        var (log, launcher) = Watch(Api.Launcher());
        var progress = new List<int>();
        launcher.ProgressChanged += (percent, _, _) => { lock (progress) progress.Add(percent); };

        await launcher.CheckForUpdatesAsync();
        Assert.Equal(LauncherState.NeedsInstall, log[^1].State);
        await launcher.StartDownloadAsync();

        Assert.Equal((LauncherState.Ready, "Installation complete!"), (log[^1].State, log[^1].Message));
        Assert.Equal("[1,2]", File.ReadAllText(Path.Combine(launcher.GameDirectory, "data", "lessons.json")));
        // VDSPro.exe ends up with the user-execute bit. The installed version is recorded in
        // .manifest.json, and the .chunks download cache is gone after assembly.
        Assert.True(File.GetUnixFileMode(Path.Combine(launcher.GameDirectory, "VDSPro.exe")).HasFlag(UnixFileMode.UserExecute));
        Assert.Equal("1.0.0", ChunkManager.DeserializeManifest(File.ReadAllText(Path.Combine(launcher.GameDirectory, ".manifest.json"))).Version);
        Assert.False(Directory.Exists(Path.Combine(launcher.GameDirectory, ".chunks")));
        Assert.Equal(100, progress[^1]);
    }

    [Fact]
    public async Task CancelledDownloadKeepsVerifiedChunksAndResumesFromThem()
    {
        Api.Reset();
        var release = new SemaphoreSlim(0);
        await Api.Publish(new() { ["a.exe"] = "fast", ["b.txt"] = "slow" }, "1.0.0");
        var slow = Api.Routes["/api/depot/weldarel/chunk/" + ChunkOf("slow")];
        // The slow chunk's handler blocks for up to 10 seconds until released. This holds the
        // download open so it can be cancelled midway.
        Api.Routes["/api/depot/weldarel/chunk/" + ChunkOf("slow")] = request => { release.Wait(10000); return slow(request); };
        var (log, launcher) = Watch(Api.Launcher());
        var cache = Path.Combine(launcher.GameDirectory, ".chunks", ChunkOf("fast"));

        var download = launcher.StartDownloadAsync();
        // The fast chunk appearing in .chunks shows it was cached before the cancel.
        await Api.Until(() => File.Exists(cache));
        launcher.CancelDownload();
        await download;
        // Releasing lets the blocked handler finish so the server is not left waiting.
        release.Release(10);
        Assert.Equal(LauncherState.NeedsInstall, log[^1].State);
        Assert.StartsWith("Download cancelled", log[^1].Message);
        Assert.True(File.Exists(cache));

        // The fast chunk now fails on the server, so the resumed install must take it from the
        // cache; a.exe still ending up as fast proves it did.
        Api.Routes["/api/depot/weldarel/chunk/" + ChunkOf("fast")] = _ => (500, []);
        Api.Routes["/api/depot/weldarel/chunk/" + ChunkOf("slow")] = slow;
        await launcher.StartDownloadAsync();
        Assert.Equal(LauncherState.Ready, log[^1].State);
        Assert.Equal("fast", File.ReadAllText(Path.Combine(launcher.GameDirectory, "a.exe")));
    }

    [Fact]
    public async Task J5_UpdateRewritesOnlyChangedFilesAndRemovesOldOnes()
    {
        Api.Reset();
        await Api.Publish(new() { ["VDSPro.exe"] = "game", ["lessons.json"] = "old", ["same.txt"] = "same", ["gone.txt"] = "gone" }, "1.0.0");
        var (log, launcher) = Watch(Api.Launcher());
        await launcher.StartDownloadAsync();
        var same = Path.Combine(launcher.GameDirectory, "same.txt");
        // An old timestamp on same.txt shows whether the update rewrites it.
        File.SetLastWriteTimeUtc(same, new DateTime(2020, 1, 1));
        await Api.Publish(new() { ["VDSPro.exe"] = "game", ["lessons.json"] = "new lessons", ["same.txt"] = "same" }, "1.1.0");
        Api.Requests.Clear();

        await launcher.CheckForUpdatesAsync();
        // 11.0 B is the length of "new lessons", the only changed chunk, because game and same are
        // already installed.
        Assert.Equal((LauncherState.NeedsUpdate, "11.0 B", "Update: 1.0.0 → 1.1.0"), log[^1]);
        await launcher.StartDownloadAsync();

        Assert.Equal(LauncherState.Ready, log[^1].State);
        Assert.Equal("new lessons", File.ReadAllText(Path.Combine(launcher.GameDirectory, "lessons.json")));
        // same.txt keeps its timestamp, gone.txt is removed because 1.1.0 no longer has it, and
        // exactly one chunk is fetched.
        Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(same));
        Assert.False(File.Exists(Path.Combine(launcher.GameDirectory, "gone.txt")));
        Assert.Single(Api.Requests, path => path.Contains("/chunk/"));
    }

    [Fact]
    public async Task J6_PlayHandsTheSignedInSessionToTheGameOnceAndReportsRunningThenReady()
    {
        Api.Reset();
        var (launcher, argsFile) = await Installed();
        var (log, _) = Watch(launcher);
        Api.SignIn(launcher);
        // Saved launch options come first on the game's command line, ahead of the handoff
        // arguments.
        launcher.SaveGamePreferences("public", "--windowed");

        Assert.True(launcher.LaunchGame());
        Assert.Equal(LauncherState.Running, log[0].State);
        await Api.Until(() => File.Exists(argsFile));
        var args = File.ReadAllText(argsFile).Trim().Split(' ');
        Assert.Equal("--windowed", args[0]);
        // Using the game's own arguments, the session is received once for user-1. After the
        // launcher sees the handoff finish, a second receive fails, and Ready follows the earlier
        // Running.
        var tokens = await HubSessionHandoff.ReceiveAsync(args, new HttpTransport(), Json, Json, default);
        Assert.Equal("user-1", HubSessionHandoff.AccountSubject(tokens, Json));
        await launcher.WaitForSessionHandoffAsync();
        await Assert.ThrowsAnyAsync<Exception>(() => HubSessionHandoff.ReceiveAsync(args, new HttpTransport(), Json, Json, default));
        await Api.Until(() => log.Any(entry => entry.State == LauncherState.Ready));
    }

    [Fact]
    public async Task J16_OfflinePlayNeedsAValidOfflineGrant()
    {
        Api.Reset();
        var (launcher, _) = await Installed();
        var (log, _) = Watch(launcher);
        Api.Reset();

        await launcher.CheckForUpdatesAsync();
        // With the game installed and no offline grant stored, the check reports Offline with the
        // expired message.
        Assert.Equal((LauncherState.Offline, "Offline access expired. Connect to the internet and sign in to play."), (log[^1].State, log[^1].Message));

        // A grant with 2.5 days left lets the installed game be played, and the message reports it
        // as 3 days.
        launcher.Settings.Auth.OfflineAccess["weldarel"] = new OfflineAccessGrant { ProductId = "weldarel", ExpiresAt = DateTime.UtcNow.AddDays(2.5) };
        await launcher.CheckForUpdatesAsync();
        Assert.Equal((LauncherState.Ready, "Offline mode - sign in within 3 days to refresh access"), (log[^1].State, log[^1].Message));
    }

    [Fact]
    public async Task PinnedReleaseThatTheDepotLacksIsReportedUnavailable()
    {
        Api.Reset();
        var (launcher, _) = await Installed();
        var (log, _) = Watch(launcher);
        // Pinning 0.9.0, which was never published, makes the check report Offline with that
        // release unavailable. Pinning the installed 1.0.0 brings it back to Ready.
        launcher.SaveGameReleasePreferences("public", "", false, "0.9.0");
        await launcher.CheckForUpdatesAsync();
        Assert.Equal(LauncherState.Offline, log[^1].State);
        Assert.StartsWith("Selected release 0.9.0 is unavailable", log[^1].Message);

        launcher.SaveGameReleasePreferences("public", "", false, "1.0.0");
        await launcher.CheckForUpdatesAsync();
        Assert.Equal(LauncherState.Ready, log[^1].State);
    }

    [Fact]
    public async Task ChunksThatFailTheirHashOrAreRejectedAreNotRetriedOrInstalled()
    {
        Api.Reset();
        await Api.Publish(new() { ["a.exe"] = "a" }, "1.0.0");
        var path = "/api/depot/weldarel/chunk/" + ChunkOf("a");
        // A 200 carrying the wrong bytes fails the hash check, and a 404 counts as a rejection.
        // Either one stops the install after a single request, unlike the retried 500 in the
        // install test, and no manifest is written.
        foreach (var (status, body, reason) in new[] { (200, "tampered"u8.ToArray(), "failed its integrity check"), (404, Array.Empty<byte>(), "rejected by the depot (404)") })
        {
            Api.Routes[path] = _ => (status, body);
            Api.Requests.Clear();
            var (log, launcher) = Watch(Api.Launcher());
            await launcher.StartDownloadAsync();
            Assert.Equal(LauncherState.NeedsInstall, log[^1].State);
            Assert.Contains(reason, log[^1].Message);
            Assert.Single(Api.Requests, p => p == path);
            Assert.False(File.Exists(Path.Combine(launcher.GameDirectory, ".manifest.json")));
        }
    }

    [Fact]
    public void ReleasePreferencesKeepTheirRules()
    {
        var launcher = Api.Launcher();
        // Saving for branch beta is refused, and so is a pinned version containing path characters
        // such as ../1.0.
        Assert.Throws<InvalidOperationException>(() => launcher.SaveGameReleasePreferences("beta", "", true, null));
        Assert.Throws<InvalidOperationException>(() => launcher.SaveGameReleasePreferences("public", "", true, "../1.0"));
        launcher.SaveGameReleasePreferences("public", "-x", true, "1.0.0");
        // Pinning a version turns auto-update off even though true was passed, while the launch
        // options are kept.
        Assert.Equal(("1.0.0", false, "-x"), (launcher.PinnedVersion, launcher.Settings.GetGameSettings("weldarel").AutoUpdate, launcher.LaunchOptions));

        launcher.SetCurrentProduct("weldarel", "client-acme");
        // A non-public branch gives a library key made of the product, two dashes and the branch.
        // With that product current, saving preferences for public is refused.
        Assert.Equal("weldarel--client-acme", launcher.CurrentLibraryKey);
        Assert.Throws<InvalidOperationException>(() => launcher.SaveGameReleasePreferences("public", "", false, null));
    }

    [Fact]
    public async Task ExpiredTokensAreRefreshedAndARejectedRefreshSignsOut()
    {
        Api.Reset();
        string? bearer = null;
        // Captures the bearer token of each profile request so the test can see which id token was
        // sent.
        Api.Routes["/api/me"] = request => { bearer = request.Headers["Authorization"]; return (200, "{\"user\":{\"email\":\"a@b.c\"}}"u8.ToArray()); };
        var launcher = Api.Launcher();

        // Tokens that expired an hour ago are refreshed before the profile call. The new id token
        // is saved to disk, since a fresh SettingsManager reads it back.
        Api.SignIn(launcher, hours: -1);
        Api.Json("/api/login/refresh", new { id_token = "fresh", expires_in = 600 });
        Assert.NotNull(await launcher.GetUserProfileAsync());
        Assert.Equal("Bearer fresh", bearer);
        Assert.Equal("fresh", new SettingsManager(launcher.Settings.BaseDirectory).Auth.Tokens!.IdToken);

        // With 30 seconds left a refresh is still tried. A 503 keeps the old, still valid token,
        // but a 401 signs the user out and clears the stored tokens.
        Api.SignIn(launcher, hours: 30 / 3600.0);
        Api.Json("/api/login/refresh", new { }, 503);
        Assert.NotNull(await launcher.GetUserProfileAsync());
        Assert.Equal("Bearer " + Api.Jwt("user-1"), bearer);

        Api.Json("/api/login/refresh", new { }, 401);
        Assert.Null(await launcher.GetUserProfileAsync());
        Assert.Null(launcher.Settings.Auth.Tokens);
    }

    [Fact]
    public async Task OfflineGrantsComeOnlyFromAccessTheProfileShows()
    {
        Api.Reset();
        var launcher = Api.Launcher();
        Api.SignIn(launcher);
        // A profile with an inactive subscription and canAccessProduct false grants no offline
        // access.
        Api.Json("/api/me", new { user = new { email = "a@b.c" }, capabilities = new { canAccessProduct = false, productSubscriptions = new { weldarel = new { status = "inactive" } } } });
        await launcher.GetUserProfileAsync();
        Assert.False(launcher.HasOfflineAccess);

        var trialEnds = DateTime.UtcNow.AddDays(3).ToString("O");
        // An active trial ending in three days gives 3 offline days, and the profile's email is
        // remembered.
        Api.Json("/api/me", new { user = new { email = "a@b.c" }, capabilities = new { productSubscriptions = new { weldarel = new { status = "trial", isTrialActive = true, trialEndsAt = trialEnds } } } });
        await launcher.GetUserProfileAsync();
        Assert.Equal(3, launcher.GetOfflineDaysRemaining());
        Assert.Equal("a@b.c", launcher.LastKnownEmail);
    }

    [Fact]
    public async Task J19_HubUpdateIsFoundAndItsInstallerDownloadedWithProgress()
    {
        Api.Reset();
        // A mandatory 9.0.0 release whose installer, on the setup.exe route, is 200,000 bytes.
        Api.Json("/api/launcher/version", new { version = "9.0.0", mandatory = true, downloads = new { windows = Api.Url + "/setup.exe", macos = Api.Url + "/setup.dmg" } });
        Api.Routes["/setup.exe"] = _ => (200, new byte[200_000]);
        var launcher = Api.Launcher();
        Assert.True(await launcher.CheckForLauncherUpdateAsync());
        Assert.True(launcher.LauncherUpdateMandatory);
        Assert.Equal("9.0.0", launcher.LatestLauncherVersion);

        // With no opener on PATH the downloaded installer cannot be started, so the Hub stays open.
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH points at an empty temporary folder and is restored in finally, so the change does
        // not outlive this step.
        Environment.SetEnvironmentVariable("PATH", Api.TempDir());
        var progress = new List<(int, string)>();
        // ThrowsAsync<Exception> passes only when the thrown type is exactly Exception.
        try { await Assert.ThrowsAsync<Exception>(() => launcher.UpdateLauncherAsync((p, text) => progress.Add((p, text)))); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        // 200,000 bytes is 195.3125 KB, shown as 195.3 KB. The last step reported before the
        // failure is Opening installer...
        Assert.True(progress.Contains((100, "195.3 KB / 195.3 KB")), string.Join("|", progress));
        Assert.Equal((100, "Opening installer..."), progress[^1]);

        // When the server's version equals CurrentVersion, no update is offered.
        Api.Json("/api/launcher/version", new { version = LauncherService.CurrentVersion, downloads = new { } });
        Assert.False(await launcher.CheckForLauncherUpdateAsync());
    }
}
