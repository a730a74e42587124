using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using WeldaRel.DepotCli;
using WeldaRel.Launcher;
using WeldaRel.Launcher.Services;

[assembly: AvaloniaTestApplication(typeof(WeldaRel.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeldaRel.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// A loopback web service inside the test run. WELDAREL_API_URL points the Hub at it, and
/// XDG_DATA_HOME keeps the Hub's default settings folder in a temporary folder.
/// </summary>
public static class Api
{
    public static string Url { get; private set; } = "";
    public static ConcurrentDictionary<string, Func<HttpListenerRequest, (int Status, byte[] Body)>> Routes { get; } = new();
    public static ConcurrentQueue<string> Requests { get; } = new();

    [ModuleInitializer]
    internal static void Start()
    {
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
                var path = context.Request.Url!.AbsolutePath;
                Requests.Enqueue(path);
                var (status, body) = Routes.TryGetValue(path, out var route) ? route(context.Request) : (404, []);
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    public static void Reset() { Routes.Clear(); Requests.Clear(); }
    public static void Json(string path, object body, int status = 200) =>
        Routes[path] = _ => (status, JsonSerializer.SerializeToUtf8Bytes(body));
    public static string TempDir() => Directory.CreateTempSubdirectory("vds-test-").FullName;

    /// <summary>Chunks a build folder with the project's ChunkManager and serves it as the depot.</summary>
    public static async Task<ChunkManager.Manifest> Publish(Dictionary<string, string> files, string version,
        string branch = "public", string product = "weldarel", bool latest = true)
    {
        var folder = TempDir();
        foreach (var (path, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
            File.WriteAllText(Path.Combine(folder, path), text);
            if (path.EndsWith(".exe")) File.SetUnixFileMode(Path.Combine(folder, path), (UnixFileMode)0b111_101_101);
        }
        var result = await new ChunkManager().ChunkDirectory(folder, version, "linux", branch);
        var manifest = result.Manifest;
        manifest.ProductId = product;
        manifest.PrivateChunks = branch.StartsWith("client-");
        var json = Encoding.UTF8.GetBytes(ChunkManager.SerializeManifest(manifest));
        Routes[$"/api/depot/{product}/manifest/linux/{branch}/{version}"] = _ => (200, json);
        if (latest) Routes[$"/api/depot/{product}/manifest/linux/{branch}"] = _ => (200, json);
        var chunkPath = manifest.PrivateChunks ? $"/api/depot/{product}/private/{branch}/chunk/" : $"/api/depot/{product}/chunk/";
        foreach (var (hash, data) in result.NewChunks) Routes[chunkPath + hash] = _ => (200, data);
        return manifest;
    }

    /// <summary>A LauncherService with its own settings folder, as the Hub creates it.</summary>
    public static LauncherService Launcher(string? settingsDir = null) =>
        new(null, new SettingsManager(settingsDir ?? TempDir()));

    public static async Task Until(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Condition not reached.");
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }
}
