/*
 * Shared fixtures for the tests. They provide a headless Avalonia app and a loopback HTTP service
 * whose routes each test replaces. Builders create published releases, launchers, signed-in users
 * and launchable scripts. There is also an xdg-open that logs its argument, plus the game-side
 * transport and serializer. The service starts when the assembly loads and points the Hub at
 * itself through environment variables. Routes, the request log, PATH and those variables are
 * process-wide, which is why parallel test runs are turned off.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using WeldaRel.Core;
using WeldaRel.DepotCli;
using WeldaRel.Launcher;
using WeldaRel.Launcher.Services;

[assembly: AvaloniaTestApplication(typeof(WeldaRel.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeldaRel.Tests;

public static class TestApp
{
    /// <summary>
    /// The headless platform lets view models and windows run without a display.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// A loopback web service inside the test run. WELDAREL_API_URL points the Hub at it, and
/// XDG_DATA_HOME keeps the Hub's default settings folder in a temporary folder.
/// </summary>
public static class Api
{
    public static string Url { get; private set; } = "";
    /// <summary>
    /// Routes are keyed by absolute path only, so a query string never selects a route. Handlers
    /// receive the request so they can read its query or body.
    /// </summary>
    public static ConcurrentDictionary<string, Func<HttpListenerRequest, (int Status, byte[] Body)>> Routes { get; } = new();
    public static ConcurrentQueue<string> Requests { get; } = new();

    /// <summary>
    /// Runs once when the assembly loads, before any test builds a launcher that reads these
    /// environment variables.
    /// </summary>
    [ModuleInitializer]
    internal static void Start()
    {
        // Binding port 0 makes the system choose a free port, which is then released and reused
        // for the HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Url = $"http://127.0.0.1:{port}";
        Environment.SetEnvironmentVariable("WELDAREL_API_URL", Url);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TempDir());
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                // Each request is served on its own task so a slow handler cannot block the accept
                // loop. Unknown paths get 404 with an empty body.
                _ = Task.Run(async () =>
                {
                    var path = context.Request.Url!.AbsolutePath;
                    Requests.Enqueue(path);
                    var (status, body) = Routes.TryGetValue(path, out var route) ? route(context.Request) : (404, []);
                    context.Response.StatusCode = status;
                    context.Response.ContentLength64 = body.Length;
                    // Write errors, such as a client that has already disconnected, are ignored so
                    // that only that one request is lost.
                    try { await context.Response.OutputStream.WriteAsync(body); context.Response.Close(); }
                    catch (Exception) { }
                });
            }
        });
    }

    public static void Reset() { Routes.Clear(); Requests.Clear(); }
    /// <summary>
    /// The body is serialized again on every request. Registering the same path a second time
    /// replaces its route.
    /// </summary>
    public static void Json(string path, object body, int status = 200) =>
        Routes[path] = _ => (status, JsonSerializer.SerializeToUtf8Bytes(body));
    public static string TempDir() => Directory.CreateTempSubdirectory("vds-test-").FullName;

    /// <summary>Chunks a build folder with the project's ChunkManager and serves it as the latest public release.</summary>
    public static async Task Publish(Dictionary<string, string> files, string version)
    {
        var folder = TempDir();
        foreach (var (path, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
            File.WriteAllText(Path.Combine(folder, path), text);
            // Setting the execute bits lets a script published as the game be started after it is
            // installed.
            if (path.EndsWith(".exe")) File.SetUnixFileMode(Path.Combine(folder, path), (UnixFileMode)0b111_101_101);
        }
        var result = await new ChunkManager().ChunkDirectory(folder, version, "linux", "public");
        var json = Encoding.UTF8.GetBytes(ChunkManager.SerializeManifest(result.Manifest));
        // The same manifest is served both by version and as the latest. A later Publish moves the
        // latest route, while older versioned routes and chunks stay until Reset.
        Routes[$"/api/depot/weldarel/manifest/linux/public/{version}"] = _ => (200, json);
        Routes["/api/depot/weldarel/manifest/linux/public"] = _ => (200, json);
        Routes["/api/depot/weldarel/changelog"] = _ => (200, JsonSerializer.SerializeToUtf8Bytes(new
        { changelog = new[] { new { version, createdAt = "2026-11-01", releaseNotes = "Notes for " + version } } }));
        foreach (var (hash, data) in result.NewChunks) Routes["/api/depot/weldarel/chunk/" + hash] = _ => (200, data);
    }

    /// <summary>A LauncherService with its own settings folder, as the Hub creates it.</summary>
    public static LauncherService Launcher(string? settingsDir = null, IMachineCredentialStore? machineStore = null)
    {
        var settings = new SettingsManager(settingsDir ?? TempDir());
        // Placing the default library under the settings folder keeps installs inside the
        // temporary folder too.
        settings.Global.DefaultLibraryPath = Path.Combine(settings.BaseDirectory, "Games");
        return new(null, settings, machineStore);
    }

    /// <summary>A stand-in game for a test build: it writes its arguments to a file.</summary>
    public static (string Script, string ArgsFile) Game()
    {
        var argsFile = Path.Combine(TempDir(), "args.txt");
        // Writing to a temporary name and then renaming makes the args file appear only when it is
        // complete. Waiting for the file to exist is therefore enough before reading it.
        return ($"#!/bin/sh\necho \"$@\" > {argsFile}.tmp && mv {argsFile}.tmp {argsFile}\n", argsFile);
    }

    /// <summary>A JWT-shaped token whose payload carries sub and email, as the service issues.</summary>
    public static string Jwt(string sub) => "e30." + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(
        new { sub, email = sub + "@example.test" })).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

    public static void SignIn(LauncherService launcher, string sub = "user-1", double hours = 1)
    {
        // The payload is base64url without padding, so the tokens parse as JWTs that carry sub and
        // email. Expiry counts from now, so a negative hours value gives a session that has
        // already expired.
        launcher.Settings.Auth.Tokens = new StoredTokens
        { IdToken = Jwt(sub), AccessToken = Jwt(sub), RefreshToken = "refresh-" + sub, ExpiresAt = DateTime.UtcNow.AddHours(hours) };
        launcher.Settings.SaveAuth();
    }

    public static async Task Until(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Condition not reached.");
            // The test may own the UI thread, so each poll forces a render tick and runs queued
            // dispatcher jobs. This lets UI-bound work advance between checks.
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                AvaloniaHeadlessPlatform.ForceRenderTimerTick();
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            }
            await Task.Delay(20);
        }
    }
}

/// <summary>An xdg-open that records what it was asked to open, on PATH until disposed.</summary>
public sealed class FakeOpener : IDisposable
{
    readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    public string Log { get; } = Path.Combine(Api.TempDir(), "opened.txt");

    public FakeOpener()
    {
        // The script sits alone in a fresh temporary folder placed first on PATH, so it is found
        // before any real xdg-open. The log file exists only after the first call.
        var bin = Path.GetDirectoryName(Log)!;
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> {Log}\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        Environment.SetEnvironmentVariable("PATH", bin + ":" + _path);
    }

    /// <summary>
    /// Restores PATH to the value captured at construction.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable("PATH", _path);
}

/// <summary>The game side's transport and serializer for the Core handoff.</summary>
public sealed class HttpTransport : IApiTransport
{
    public async Task<ApiResponse> SendAsync(ApiRequest request, CancellationToken cancellationToken)
    {
        // Uses a fresh client for each call. Non-success statuses are returned as data rather than
        // thrown.
        using var http = new HttpClient();
        using var message = new HttpRequestMessage(new HttpMethod(request.Method), request.Url) { Content = new StringContent(request.Body ?? "") };
        // Content-Type is a content header, which HttpRequestMessage.Headers rejects. It is
        // skipped, so the StringContent's own type applies.
        foreach (var (name, value) in request.Headers ?? []) if (name != "Content-Type") message.Headers.Add(name, value);
        using var response = await http.SendAsync(message, cancellationToken);
        return new ApiResponse { StatusCode = (int)response.StatusCode, Body = await response.Content.ReadAsStringAsync(cancellationToken) };
    }
}

public sealed class Json : IJsonSerializer, IClock
{
    /// <summary>
    /// IncludeFields makes public fields serialize and deserialize alongside properties.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { IncludeFields = true };
    public string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);
    public T Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options)!;
    public DateTime UtcNow => DateTime.UtcNow;
}
