// Stand-in for the VDS web service, for running the Hub on this machine. It serves only what the
// Hub calls: the depot (builds published from data/builds with the project's own ChunkManager),
// a plain browser sign-in for one demo account, the account (always unpaid), the store and news
// (data files), Hub updates (settings) and the machine licence service (always refuses).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using WeldaRel.DepotCli;

// At start-up Depot.PublishAsync copies each release listed in releases.json, oldest createdAt
// first, into a temporary folder, adds the shared terrain.pak, chunks it with ChunkManager and
// keeps the manifests and chunk bytes in memory before deleting the folder. Requests carry bearer
// tokens that TokenIssuer issues at /login and /api/login/refresh; User reads the id token, and
// Denied applies CanUse, which opens the public branch to anyone and other branches only to users
// listed on them or who unlocked them with the branch password. Unlocks live only in the in-memory
// dictionary, so a restart clears them.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var config = app.Configuration;
var dataDir = Path.Combine(AppContext.BaseDirectory, "data");
var tokens = new TokenIssuer(config["Stub:TokenSecret"] ?? "vds-stand-in-secret");
var depot = await Depot.PublishAsync(dataDir, config.GetValue("Stub:TerrainMiB", 24));
var unlocked = new System.Collections.Concurrent.ConcurrentDictionary<string, HashSet<string>>();
var chunkDelay = config.GetValue("Stub:ChunkDelayMsPerMiB", 0);
var account = new Account(config["Stub:UserId"] ?? "user-demo", config["Stub:Email"] ?? "demo@vds.test",
    config["Stub:Name"] ?? "Demo Learner");

string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";
Account? User(HttpRequest request) =>
    request.Headers.Authorization.ToString() is { } header && header.StartsWith("Bearer ")
        ? tokens.Read(header["Bearer ".Length..], "id") : null;
bool CanUse(Branch branch, Account? user) => branch.BranchId == "public" || user != null &&
    (branch.Users.Contains(user.Email) || unlocked.TryGetValue(user.Id, out var set) && set.Contains(branch.BranchId));
IResult? Denied(string product, string branch, HttpRequest request)
{
    var known = depot.Branches.FirstOrDefault(b => b.ProductId == product && b.BranchId == branch);
    if (known == null) return Results.NotFound();
    var user = User(request);
    if (known.BranchId != "public" && user == null) return Results.Unauthorized();
    return CanUse(known, user) ? null : Results.StatusCode(403);
}

// ── Depot ──
app.MapGet("/api/depot/{product}/manifest/{platform}/{branch}/{version?}", (string product, string platform, string branch, string? version, HttpRequest request) =>
{
    if (Denied(product, branch, request) is { } denied) return denied;
    var release = depot.Releases(product, branch).LastOrDefault(r => version == null || r.Version == version);
    return release == null ? Results.NotFound() : Results.Text(depot.ManifestJson(release, platform), "application/json");
});
app.MapGet("/api/depot/{product}/manifests/{platform}/{branch}", (string product, string platform, string branch, HttpRequest request) =>
{
    if (Denied(product, branch, request) is { } denied) return denied;
    var releases = depot.Releases(product, branch);
    return Results.Json(new { manifests = releases.Select(r => new { version = r.Version, branch, productId = product, platform, createdAt = r.CreatedAt, isActive = r == releases[^1] }) });
});
app.MapGet("/api/depot/{product}/chunk/{hash}", async (string product, string hash) =>
{
    if (depot.PublicChunk(product, hash) is not { } data) return Results.NotFound();
    await Task.Delay((int)(chunkDelay * (long)data.Length / (1024 * 1024)));
    return Results.Bytes(data, "application/octet-stream");
});
app.MapGet("/api/depot/{product}/private/{branch}/chunk/{hash}", async (string product, string branch, string hash, HttpRequest request) =>
{
    if (Denied(product, branch, request) is { } denied) return denied;
    if (depot.BranchChunk(product, branch, hash) is not { } data) return Results.NotFound();
    await Task.Delay((int)(chunkDelay * (long)data.Length / (1024 * 1024)));
    return Results.Bytes(data, "application/octet-stream");
});
app.MapGet("/api/depot/branches", (string productId, HttpRequest request) =>
{
    if (User(request) is not { } user) return Results.Unauthorized();
    return Results.Json(new
    {
        branches = depot.Branches.Where(b => b.ProductId == productId).Select(b => new
        { branchId = b.BranchId, name = b.Name, version = depot.Releases(productId, b.BranchId).LastOrDefault()?.Version, isUnlocked = CanUse(b, user) })
    });
});
app.MapPost("/api/depot/branch/unlock", async (HttpRequest request) =>
{
    if (User(request) is not { } user) return Results.Unauthorized();
    var body = await JsonNode.ParseAsync(request.Body);
    var branchId = body?["branchId"]?.GetValue<string>();
    var password = body?["password"]?.GetValue<string>();
    var branch = depot.Branches.FirstOrDefault(b => b.BranchId == branchId && b.Password != null && b.Password == password);
    if (branch == null) return Results.Json(new { error = "That access code was not accepted." });
    lock (unlocked) unlocked.GetOrAdd(user.Id, _ => []).Add(branch.BranchId);
    return Results.Json(new { });
});
app.MapGet("/api/depot/{product}/changelog", (string product, string? branch, int? limit, HttpRequest request) =>
{
    if (Denied(product, branch ?? "public", request) is { } denied) return denied;
    var releases = depot.Releases(product, branch ?? "public").AsEnumerable().Reverse().Take(limit ?? 5);
    return Results.Json(new { changelog = releases.Select(r => new { version = r.Version, createdAt = r.CreatedAt, releaseNotes = r.ReleaseNotes }) });
});

// ── Sign-in (plain stand-in: one demo account, no password) ──
app.MapGet("/api/login/start", (int callback_port, string? callback_host, HttpRequest request) =>
    Results.Json(new { url = $"{BaseUrl(request)}/login?port={callback_port}&host={Uri.EscapeDataString(callback_host ?? "127.0.0.1")}" }));
app.MapGet("/login", (int port, string host) =>
{
    if (host is not ("127.0.0.1" or "localhost")) return Results.BadRequest();
    var id = tokens.Issue(account, "id", 3600);
    return Results.Redirect($"http://{host}:{port}/callback?id_token={id}&access_token={id}&refresh_token={tokens.Issue(account, "refresh", 30 * 86400)}&expires_in=3600");
});
app.MapPost("/api/login/refresh", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    if (tokens.Read(body?["refresh_token"]?.GetValue<string>(), "refresh") is not { } user) return Results.Unauthorized();
    var id = tokens.Issue(user, "id", 3600);
    return Results.Json(new { id_token = id, access_token = id, expires_in = 3600 });
});

// ── Account: signed-in users are unpaid ──
app.MapGet("/api/me", (HttpRequest request) => User(request) is not { } user ? Results.Unauthorized() : Results.Json(new
{
    user = new { id = user.Id, email = user.Email, name = user.Name },
    capabilities = new
    {
        canAccessProduct = false, targetProduct = "weldarel", activeSessions = 1,
        productSubscriptions = new Dictionary<string, object> { ["weldarel"] = new { status = "inactive", trialDaysLeft = 0, isActive = false, isTrialActive = false, canAccess = false } }
    },
    stats = new { playtimeSeconds = config.GetValue("Stub:PlaytimeSeconds", 0) }
}));

// ── Store and news ──
app.MapGet("/api/store/catalog", () => Results.Text(File.ReadAllText(Path.Combine(dataDir, "catalog.json")), "application/json"));
app.MapGet("/api/store/product/{id}", (string id) =>
{
    var game = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "catalog.json")))!["games"]!.AsArray()
        .FirstOrDefault(g => g?["productId"]?.GetValue<string>() == id);
    return game == null ? Results.NotFound() : Results.Json(new { contentPacks = game["contentPacks"] ?? new JsonArray() });
});
app.MapGet("/api/news", (int? limit) =>
{
    var news = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "news.json")))!.AsArray();
    return Results.Json(new { news = news.Take(limit ?? news.Count) });
});

// ── Hub updates ──
app.MapGet("/api/launcher/version", (HttpRequest request) => Results.Json(new
{
    version = config["Stub:LauncherVersion"] ?? "2.1.0",
    mandatory = config.GetValue("Stub:LauncherMandatory", false),
    downloads = new { windows = BaseUrl(request) + "/downloads/VDS-Hub-Setup.exe", macos = BaseUrl(request) + "/downloads/VDS-Hub.dmg" }
}));
app.MapGet("/downloads/{file}", (string file) => file is "VDS-Hub-Setup.exe" or "VDS-Hub.dmg"
    ? Results.File(Path.Combine(dataDir, "installer", "VDS-Hub-Setup.sh"), "application/octet-stream") : Results.NotFound());

// ── Machine licence: this stand-in always refuses ──
app.MapPost("/api/machine/{action}", (string action) =>
    Results.Json(new { error = "Machine licences cannot be issued by this service." }, statusCode: 403));

app.Run();

record Account(string Id, string Email, string Name);
record Branch(string ProductId, string BranchId, string Name, string? Password, List<string> Users);
record Release(string ProductId, string Branch, string Version, DateTime CreatedAt, string ReleaseNotes, ChunkManager.Manifest Manifest);

/// <summary>JWT-shaped HS256 tokens carrying sub, email and name, signed with the stand-in's secret.</summary>
class TokenIssuer(string secret)
{
    static string B64(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static byte[] Unb64(string text) => Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/').PadRight((text.Length + 3) / 4 * 4, '='));
    byte[] Sign(string text) => HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(text));

    public string Issue(Account user, string use, int seconds)
    {
        var body = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + B64(JsonSerializer.SerializeToUtf8Bytes(new
        { sub = user.Id, email = user.Email, name = user.Name, use, exp = DateTimeOffset.UtcNow.AddSeconds(seconds).ToUnixTimeSeconds() }));
        return body + "." + B64(Sign(body));
    }

    public Account? Read(string? token, string use)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 }) return null;
        try
        {
            if (!CryptographicOperations.FixedTimeEquals(Sign(parts[0] + "." + parts[1]), Unb64(parts[2]))) return null;
            var claims = JsonNode.Parse(Unb64(parts[1]))!;
            if (claims["use"]?.GetValue<string>() != use || claims["exp"]!.GetValue<long>() < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
            return new Account(claims["sub"]!.GetValue<string>(), claims["email"]!.GetValue<string>(), claims["name"]!.GetValue<string>());
        }
        catch (FormatException) { return null; }
    }
}

/// <summary>Builds published from data/builds/{product}/{branch}/{version} at start.</summary>
class Depot
{
    public List<Branch> Branches { get; } = [];
    readonly List<Release> _releases = [];
    readonly Dictionary<string, byte[]> _chunks = [];
    readonly HashSet<(string Product, string Branch, string Hash)> _owners = [];

    public static async Task<Depot> PublishAsync(string dataDir, int terrainMiB)
    {
        var depot = new Depot();
        var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        depot.Branches.AddRange(JsonSerializer.Deserialize<List<Branch>>(File.ReadAllText(Path.Combine(dataDir, "branches.json")), json)!);
        var releases = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "releases.json")))!.AsArray();
        // A large asset made from a fixed seed, the same in every build, so that downloads show
        // progress, resume from saved chunks and updates reuse installed chunks.
        var terrain = new byte[terrainMiB * 1024 * 1024];
        new Random(7).NextBytes(terrain);
        var work = Directory.CreateTempSubdirectory("vds-depot-");
        foreach (var entry in releases.OrderBy(r => r!["createdAt"]!.GetValue<DateTime>()))
        {
            string product = entry!["productId"]!.GetValue<string>(), branch = entry["branch"]!.GetValue<string>(), version = entry["version"]!.GetValue<string>();
            var folder = Path.Combine(work.FullName, product, branch, version);
            CopyDirectory(Path.Combine(dataDir, "builds", product, branch, version), folder);
            if (terrainMiB > 0) File.WriteAllBytes(Path.Combine(folder, "terrain.pak"), terrain);
            var result = await new ChunkManager().ChunkDirectory(folder, version, "", branch);
            var isPrivate = branch.StartsWith("client-", StringComparison.Ordinal);
            result.Manifest.ProductId = product;
            result.Manifest.BuildNumber = entry["buildNumber"]?.GetValue<string>() ?? "";
            result.Manifest.ReleaseNotes = entry["releaseNotes"]?.GetValue<string>() ?? "";
            result.Manifest.CreatedAt = entry["createdAt"]!.GetValue<DateTime>();
            result.Manifest.PrivateChunks = isPrivate;
            foreach (var (hash, data) in result.NewChunks) depot._chunks[hash] = data;
            foreach (var chunk in result.Manifest.Files.SelectMany(f => f.Chunks))
                depot._owners.Add((product, isPrivate ? branch : "", chunk.Hash));
            depot._releases.Add(new Release(product, branch, version, result.Manifest.CreatedAt, result.Manifest.ReleaseNotes, result.Manifest));
        }
        work.Delete(true);
        return depot;
    }

    static void CopyDirectory(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    public List<Release> Releases(string product, string branch) => _releases.Where(r => r.ProductId == product && r.Branch == branch).ToList();

    public string ManifestJson(Release release, string platform)
    {
        var manifest = ChunkManager.DeserializeManifest(ChunkManager.SerializeManifest(release.Manifest));
        manifest.Platform = platform;
        return ChunkManager.SerializeManifest(manifest);
    }

    public byte[]? PublicChunk(string product, string hash) => _owners.Contains((product, "", hash)) ? _chunks[hash] : null;
    public byte[]? BranchChunk(string product, string branch, string hash) => _owners.Contains((product, branch, hash)) ? _chunks[hash] : null;
}
