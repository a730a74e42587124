/*
 * Drives the desktop launcher for one selected product at a time. It signs the user in, fetches
 * product manifests from the depot API, downloads content-addressed chunks into a per-install
 * cache, assembles them into game files, and starts and watches the game process. Results reach
 * the UI only through the StatusChanged and ProgressChanged events and the public properties. The
 * current library key picks the install folder and the per-game settings, and SetCurrentProduct
 * changes it. Token access funnels through GetValidTokensAsync, while _authStateLock and reference
 * checks on the stored token object let requests in flight notice a sign-out or account change.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WeldaRel.Core;
using WeldaRel.DepotCli;

namespace WeldaRel.Launcher.Services;

public class LauncherService
{
    /// <summary>
    /// Base address for every API call, read once when the type is first used. An environment
    /// variable overrides the built-in default.
    /// </summary>
    public static readonly string ApiUrl = Environment.GetEnvironmentVariable("WELDAREL_API_URL") ?? "https://www.weldarel.net";
    /// <summary>
    /// Together with CALLBACK_PORT_MAX this is the inclusive range handed to the login callback
    /// server. The port it actually binds is passed to the login start endpoint.
    /// </summary>
    private const int CALLBACK_PORT_MIN = 49152;
    private const int CALLBACK_PORT_MAX = 49162;
    /// <summary>
    /// Caps how many chunk downloads DownloadAndAssembleFiles runs at once through ParallelOptions.
    /// </summary>
    private const int MAX_PARALLEL_DOWNLOADS = 16;
    /// <summary>
    /// Counts the first try as well. Without Retry-After headers the waits between the six attempts
    /// are about 1, 2, 4, 8 and 12 seconds, each plus 100–499 ms of jitter, and no wait follows the
    /// last attempt.
    /// </summary>
    private const int MAX_RETRY_ATTEMPTS = 6;
    /// <summary>
    /// Marker file in the install folder. It is written just before installed files are overwritten
    /// and deleted only after the new manifest is saved, so while it exists the files may mix two
    /// versions. Launching, offline play and playing without updating are refused while it exists,
    /// and the next download rewrites every file.
    /// </summary>
    private const string UPDATE_IN_PROGRESS = ".update-in-progress";

    public const string VrLaunchArg = "-vr";
    public const string VrEyeTrackingLaunchArgs = "-vr -vrEyeTracking";

    /// <summary>
    /// Guards replacement and saving of _settings.Auth.Tokens. Code that awaits keeps the token
    /// object it started with and compares references under this lock to detect that the account
    /// changed in the meantime.
    /// </summary>
    private readonly object _authStateLock = new();
    /// <summary>
    /// Game processes started by this service, keyed by library key. ObserveGameExitAsync removes
    /// an entry when its process exits, and IsGameRunning looks only at the current key.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Process> _runningGames = new();
    private readonly HttpClient _http;
    private readonly SettingsManager _settings;
    /// <summary>
    /// One broker per signed-in launch of the default product. Logout disposes them and
    /// WaitForSessionHandoffAsync waits on all of them; the shown code never removes entries.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentBag<HubSessionBroker> _sessionBrokers = [];
    /// <summary>
    /// Non-null exactly while StartDownloadAsync runs. IsDownloading is defined by it and
    /// CancelDownload signals it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// While true, every chunk task that starts afterwards awaits _pauseTcs before downloading.
    /// Requests already in flight are not interrupted. RunContinuationsAsynchronously keeps the
    /// waiting tasks from running on the thread that calls ResumeDownload.
    /// </summary>
    private bool _isPaused;
    private TaskCompletionSource<bool>? _pauseTcs;
    /// <summary>
    /// With _lastLaunchedProductId, this suppresses a second launch of the same library key within
    /// five seconds.
    /// </summary>
    private DateTime _lastLaunchAttemptUtc = DateTime.MinValue;
    private string? _lastLaunchedProductId;
    /// <summary>
    /// Depot product id used in API paths, as opposed to the library key below.
    /// </summary>
    private string _currentProductId = "weldarel";
    /// <summary>
    /// The product id for the public branch, or "product--branch" for any other branch passed to
    /// SetCurrentProduct. It selects both the install folder and the saved game settings.
    /// </summary>
    private string _currentLibraryKey = "weldarel";
    /// <summary>
    /// Settings of the current library key. They are changed in place and persisted with
    /// SaveGame(_currentLibraryKey).
    /// </summary>
    private GameSettings _gameSettings;
    /// <summary>
    /// Unlocked branches per product from the last successful branch request. They feed display
    /// names and unlock checks, serve as the fallback when a later request fails, and are cleared
    /// on logout.
    /// </summary>
    private readonly Dictionary<string, List<GameVersionChoice>> _availableVersions = [];
    /// <summary>
    /// Null unless running on Windows or given a credential store. When it is activated, it
    /// supplies tokens in place of the user's own sign-in.
    /// </summary>
    private readonly MachineLicenceClient? _machine;
    /// <summary>
    /// Serialises token lookups from parallel private-chunk downloads, so that at most one refresh
    /// runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _chunkAuthLock = new(1, 1);
    /// <summary>
    /// Generation counter. SetCurrentProduct, StartDownloadAsync, SaveGameReleasePreferences and
    /// each CheckForUpdatesAsync increment it, and a check whose number is no longer current drops
    /// its result.
    /// </summary>
    private int _updateCheckId;
    /// <summary>
    /// Minimum gap between progress reports that repeat the same percentage.
    /// </summary>
    private static readonly TimeSpan PROGRESS_REPORT_INTERVAL = TimeSpan.FromMilliseconds(350);
    /// <summary>
    /// Three-part assembly version such as 2.3.1, with a fixed fallback when the assembly has none.
    /// It is sent in the User-Agent header and compared in IsNewerVersion.
    /// </summary>
    private static readonly string LAUNCHER_VERSION = typeof(LauncherService).Assembly.GetName().Version?.ToString(3) ?? "2.1.0";

    /// <summary>
    /// Arguments are the state, the version text, the size text from FormatBytes and the
    /// user-facing message.
    /// </summary>
    public event Action<LauncherState, string?, string?, string?>? StatusChanged;
    /// <summary>
    /// Arguments are the percentage, the main message and a detail line, which holds the speed or
    /// the file being written.
    /// </summary>
    public event Action<int, string?, string?>? ProgressChanged;

    public string CurrentProductId => _currentProductId;
    public string CurrentLibraryKey => _currentLibraryKey;
    public string Branch => _gameSettings.Branch;

    /// <summary>
    /// Prefers the server-supplied name of the current branch when the product's branches are
    /// cached. Otherwise a "client-" branch shows a generic label and any other branch shows its
    /// id, so "beta" displays as "beta".
    /// </summary>
    public string BranchDisplayName =>
        _availableVersions.TryGetValue(_currentProductId, out List<GameVersionChoice>? versions)
            ? versions.FirstOrDefault(version => version.BranchId == Branch)?.Name ?? (Branch.StartsWith("client-") ? "Client version" : Branch)
            : Branch.StartsWith("client-") ? "Client version" : Branch;

    /// <summary>
    /// The folder comes from settings for the library key, not from the product id, so each
    /// branch-specific library key installs separately.
    /// </summary>
    public string GameDirectory => _settings.GetGameInstallDir(_currentLibraryKey);
    public bool IsMachineActivated => _machine?.IsActivated == true;
    public string? MachineCredentialError => _machine?.CredentialError;
    public string? MachineLicenceEndsAt => _machine?.EndsAt;
    /// <summary>
    /// True for an activated machine even without user tokens. It does not check expiry.
    /// </summary>
    public bool HasStoredTokens => IsMachineActivated || _settings.Auth.Tokens != null;
    public bool HasOfflineAccess => GetOfflineAccessGrant(_currentProductId) != null;
    public string? LastKnownEmail => _settings.Auth.LastEmail;
    public bool IsPaused => _isPaused;
    public bool IsDownloading => _cts is not null;
    public string? LastLaunchError { get; protected set; }
    public SettingsManager Settings => _settings;

    public string? LaunchOptions => _gameSettings.LaunchOptions;

    public string? PinnedVersion => _gameSettings.PinnedVersion;
    /// <summary>
    /// Forced off while a release is pinned, whatever the saved flag says.
    /// </summary>
    public bool AutoUpdate => _gameSettings.AutoUpdate && PinnedVersion is null;
    /// <summary>
    /// True only when automatic updating is off, nothing is pinned, no download or half-finished
    /// update exists, and the local manifest matches the current product, platform and branch,
    /// including the rule that only "client-" branches use private chunks. A launchable executable
    /// must also be present.
    /// </summary>
    public bool CanPlayWithoutUpdating
    {
        get
        {
            if (AutoUpdate || PinnedVersion is not null || IsDownloading ||
                File.Exists(Path.Combine(GameDirectory, UPDATE_IN_PROGRESS))) return false;
            var manifest = LoadLocalManifest();
            return manifest is not null && manifest.ProductId == CurrentProductId && manifest.Platform == GetPlatform() &&
                   manifest.Branch == Branch && manifest.PrivateChunks == Branch.StartsWith("client-", StringComparison.Ordinal) &&
                   HasLaunchableInstall();
        }
    }
    public List<string> UnlockedBranches => _gameSettings.UnlockedBranches;
    public List<string> LibraryPaths => _settings.Global.LibraryPaths;
    public bool LauncherUpdateAvailable { get; private set; }
    public string LatestLauncherVersion { get; private set; } = "";
    public string LauncherDownloadUrl { get; private set; } = "";
    public bool LauncherUpdateMandatory { get; private set; }
    public static string CurrentVersion => LAUNCHER_VERSION;

    /// <summary>
    /// The User-Agent header is added to whichever HttpClient ends up being used, injected or
    /// created here.
    /// </summary>
    public LauncherService(HttpClient? http = null, SettingsManager? settings = null,
        IMachineCredentialStore? machineStore = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.Add("User-Agent", "VDS-Hub/" + LAUNCHER_VERSION);
        _settings = settings ?? new SettingsManager();
        // Off Windows, machine activation is available only when a credential store is injected.
        if (OperatingSystem.IsWindows() || machineStore != null)
        {
            _machine = new MachineLicenceClient(
                ApiUrl,
                new MachineLicenceTransport(_http),
                new MachineLicenceJson(),
                machineStore ?? new WindowsMachineCredentialStore(),
                new MachineLicenceClock());
        }
        // Settings start with the default product id. The folder is created at once because
        // Directory.GetFiles and GetDirectories, used by HasLaunchableInstall and LaunchGame,
        // throw on a missing folder.
        _gameSettings = _settings.GetGameSettings(_currentProductId);

        Directory.CreateDirectory(GameDirectory);
    }

    /// <summary>
    /// Switches the product and library key that all other members act on. Re-selecting the library
    /// key being downloaded is allowed, but switching to another key is refused mid-download.
    /// </summary>
    public void SetCurrentProduct(string productId, string? branchId = null)
    {
        var libraryKey = GetLibraryKey(productId, branchId);
        if (IsDownloading && libraryKey != _currentLibraryKey)
        {
            throw new InvalidOperationException("Finish or cancel the current download before switching products.");
        }

        _updateCheckId++;
        _currentProductId = productId;
        _currentLibraryKey = libraryKey;
        _gameSettings = _settings.GetGameSettings(libraryKey);
        // For a branch-specific key the given branch wins. For the plain product key, a saved
        // "client-" branch falls back to "public" because client builds live under their own key.
        // Otherwise the saved branch stays: SetCurrentProduct("p") with a saved "client-x" selects
        // "public", while SetCurrentProduct("p","client-x") uses key "p--client-x" and branch
        // "client-x".
        var preferredBranch = libraryKey != productId ? branchId :
            _gameSettings.Branch.StartsWith("client-", StringComparison.Ordinal) ? "public" : _gameSettings.Branch;
        // A branch change drops the pinned version, since a pin names a release of the old branch.
        if (_gameSettings.Branch != preferredBranch)
        {
            _gameSettings.Branch = preferredBranch;
            _gameSettings.PinnedVersion = null;
            _settings.SaveGame(libraryKey);
        }
        Directory.CreateDirectory(_settings.GetGameInstallDir(libraryKey));
    }

    /// <summary>
    /// ("p", null) and ("p", "public") both give "p", while ("p", "beta") gives "p--beta".
    /// </summary>
    public static string GetLibraryKey(string productId, string? branchId)
        => string.IsNullOrEmpty(branchId) || branchId == "public" ? productId : $"{productId}--{branchId}";

    public string GetGameDirectory(string libraryKey) => _settings.GetGameInstallDir(libraryKey);

    /// <summary>
    /// Compares the installed manifest with the server's and reports the result through
    /// StatusChanged only. If auto-update applies, it starts the download itself.
    /// </summary>
    public async Task CheckForUpdatesAsync()
    {
        if (IsDownloading) return;
        // While the game runs, the server is not queried at all.
        if (IsGameRunning())
        {
            var runningManifest = LoadLocalManifest();
            StatusChanged?.Invoke(LauncherState.Running, runningManifest is null ? null : FormatVersion(runningManifest), null, "Simulator running");
            return;
        }

        // After the manifest request returns, a newer check, a product switch or a download that
        // started meanwhile makes this result stale, and it is dropped.
        var checkId = ++_updateCheckId;
        try
        {
            var platform = GetPlatform();
            var localManifest = LoadLocalManifest();
            var serverManifest = await GetSelectedManifest(_currentProductId, platform, Branch, PinnedVersion);
            if (checkId != _updateCheckId || IsDownloading) return;
            if (IsGameRunning()) return;

            // A null server manifest covers network errors, a missing build, a private branch
            // without tokens and a pinned release that failed the checks in GetSelectedManifest.
            if (serverManifest is null)
            {
                if (PinnedVersion is not null)
                {
                    // With a pin, only an install that is exactly the pinned release for this
                    // product, branch and platform may go on to the offline handling below.
                    if (localManifest?.Version != PinnedVersion || localManifest.Branch != Branch || localManifest.ProductId != _currentProductId || localManifest.Platform != platform)
                    {
                        StatusChanged?.Invoke(LauncherState.Offline, localManifest is null ? null : FormatVersion(localManifest), null,
                            $"Selected release {PinnedVersion} is unavailable. Retry, or choose another release in Properties → Updates.");
                        return;
                    }
                }

                if (localManifest != null && CanPlayOffline())
                {
                    // The text follows the count: 1 gives "1 day" and 3 gives "3 days".
                    var days = GetOfflineDaysRemaining();
                    StatusChanged?.Invoke(LauncherState.Ready, FormatVersion(localManifest), null,
                        $"Offline mode - sign in within {days} day{(days == 1 ? "" : "s")} to refresh access");
                }
                else if (localManifest != null)
                {
                    StatusChanged?.Invoke(LauncherState.Offline, FormatVersion(localManifest), null,
                        "Offline access expired. Connect to the internet and sign in to play.");
                }
                else
                {
                    StatusChanged?.Invoke(LauncherState.Offline, null, null,
                        "No build is available for this platform, or the download service is unavailable. Try again later.");
                }
                return;
            }

            if (localManifest is null)
            {
                StatusChanged?.Invoke(LauncherState.NeedsInstall, FormatVersion(serverManifest), FormatBytes(serverManifest.TotalSize),
                    $"Ready to install v{FormatVersion(serverManifest)}");
            }
            else if (File.Exists(Path.Combine(GameDirectory, UPDATE_IN_PROGRESS)) ||
                     localManifest.Branch != serverManifest.Branch ||
                     localManifest.PrivateChunks != serverManifest.PrivateChunks ||
                     localManifest.Version != serverManifest.Version ||
                     localManifest.BuildNumber != serverManifest.BuildNumber)
            {
                // Only an estimate from comparing the two manifests. The real amount is decided
                // later from the chunk cache and the installed files.
                var estimatedDownload = ChunkManager.EstimateDownloadSize(localManifest, serverManifest);
                StatusChanged?.Invoke(LauncherState.NeedsUpdate, FormatVersion(localManifest), FormatBytes(estimatedDownload),
                    $"{(PinnedVersion == null ? "Update" : "Selected release")}: {FormatVersion(localManifest)} → {FormatVersion(serverManifest)}");

                // Starts the download only if no newer check has begun. StartDownloadAsync
                // increments the counter again itself.
                if (AutoUpdate && checkId == _updateCheckId)
                {
                    await StartDownloadAsync();
                    return;
                }
            }
            else
            {
                StatusChanged?.Invoke(LauncherState.Ready, FormatVersion(serverManifest), null,
                    PinnedVersion == null
                        ? $"Version {FormatVersion(serverManifest)} - Ready to play"
                        : $"Staying on version {FormatVersion(serverManifest)}. Choose Latest available in Properties → Updates to receive newer releases.");
            }
        }
        catch (Exception ex)
        {
            // Errors are shown only if this check is still the latest and no download took over.
            if (checkId == _updateCheckId && !IsDownloading)
            {
                StatusChanged?.Invoke(LauncherState.Offline, null, null, "Could not check for updates: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Downloads and installs the selected release of the current product. Every outcome, including
    /// cancellation and failure, is reported through StatusChanged rather than thrown. Saved chunks
    /// in ".chunks" survive failures so the next attempt resumes.
    /// </summary>
    public async Task StartDownloadAsync(bool repair = false)
    {
        // Returns silently when a download is already running or the game is open.
        // RepairGameFilesAsync throws in the first case instead.
        if (IsDownloading || IsGameRunning()) return;
        _updateCheckId++;

        _cts = new CancellationTokenSource();
        // Product, branch, pin and folder are captured once so that later settings changes cannot
        // redirect files in the middle of a download.
        var downloadProductId = _currentProductId;
        var downloadBranch = _gameSettings.Branch;
        var downloadVersion = PinnedVersion;
        var downloadDirectory = _settings.GetGameInstallDir(_currentLibraryKey);
        var platform = GetPlatform();
        var chunkCacheDir = Path.Combine(downloadDirectory, ".chunks");
        ChunkManager.Manifest? serverManifest = null;
        var localManifest = LoadLocalManifest(downloadDirectory);

        try
        {
            StatusChanged?.Invoke(LauncherState.Downloading, null, null, "Preparing download…");

            serverManifest = await GetSelectedManifest(downloadProductId, platform, downloadBranch, downloadVersion, _cts.Token);
            if (serverManifest == null)
            {
                StatusChanged?.Invoke(LauncherState.Offline, null, null,
                    downloadVersion is null ? "Cannot fetch manifest" :
                        $"Selected release {downloadVersion} is unavailable. Retry, or choose another release in Properties → Updates.");
                return;
            }

            StatusChanged?.Invoke(LauncherState.Downloading, FormatVersion(serverManifest), null, "Starting download...");

            // A repair, or a marker left by an interrupted assembly, makes the planner ignore the
            // local manifest so that every file is written again.
            await DownloadAndAssembleFiles(downloadProductId, downloadDirectory, serverManifest, localManifest, _cts.Token,
                repair || File.Exists(Path.Combine(downloadDirectory, UPDATE_IN_PROGRESS)));

            // A cancellation that arrives after assembly still prevents the new manifest from
            // being recorded.
            _cts.Token.ThrowIfCancellationRequested();
            // The manifest is saved before the marker is removed. A crash between the two steps
            // leaves the marker, which forces a full rewrite next time rather than trusting mixed
            // files.
            await File.WriteAllTextAsync(Path.Combine(downloadDirectory, ".manifest.json"), ChunkManager.SerializeManifest(serverManifest));
            File.Delete(Path.Combine(downloadDirectory, UPDATE_IN_PROGRESS));

            // The chunk cache is removed only after success. A failure to delete it is ignored
            // because the install is already complete.
            if (Directory.Exists(chunkCacheDir))
            {
                try { Directory.Delete(chunkCacheDir, true); }
                catch { }
            }

            ProgressChanged?.Invoke(100, "Complete!", "");
            StatusChanged?.Invoke(LauncherState.Ready, FormatVersion(serverManifest), null,
                downloadVersion is null ? "Installation complete!" : $"Installation complete. Staying on version {FormatVersion(serverManifest)}.");
        }
        catch (OperationCanceledException)
        {
            // After cancellation the state falls back to what the previous install allows, with
            // its version shown.
            StatusChanged?.Invoke(localManifest is null ? LauncherState.NeedsInstall : LauncherState.NeedsUpdate,
                localManifest is null ? null : FormatVersion(localManifest), null,
                "Download cancelled. Saved progress will be reused when you try again.");
        }
        catch (Exception ex)
        {
            // A failure before any manifest arrived is reported as a connection problem. Later
            // failures keep the install or update action available along with a fresh size
            // estimate.
            if (serverManifest is null)
            {
                StatusChanged?.Invoke(LauncherState.Offline, null, null, "Cannot connect to the download service: " + ex.Message);
                return;
            }
            var state = localManifest is null ? LauncherState.NeedsInstall : LauncherState.NeedsUpdate;
            var size = localManifest is null ? null : FormatBytes(ChunkManager.EstimateDownloadSize(localManifest, serverManifest));
            var action = localManifest is null ? "Install" : downloadVersion is null ? "Update" : "Install selected version";
            StatusChanged?.Invoke(state, FormatVersion(serverManifest), size,
                $"Download interrupted. Click {action} to resume; saved progress will be reused. {ex.Message}");
        }
        finally
        {
            // Releases any chunk tasks still waiting on a pause. Disposing and clearing the token
            // source makes IsDownloading false again.
            ResumeDownload();
            _cts?.Dispose();
            _cts = null;
        }
    }

    public void CancelDownload() => _cts?.Cancel();

    /// <summary>
    /// Has effect only during a download that is not already paused. Each pause gets a new
    /// completion source for chunk tasks to await.
    /// </summary>
    public void PauseDownload()
    {
        if (!_isPaused && _cts != null)
        {
            _isPaused = true;
            _pauseTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    /// <summary>
    /// TrySetResult tolerates a completion source that is already completed.
    /// </summary>
    public void ResumeDownload()
    {
        if (_isPaused)
        {
            _isPaused = false;
            _pauseTcs?.TrySetResult(true);
            _pauseTcs = null;
        }
    }

    /// <summary>
    /// Checks the installed files against the local manifest on a thread-pool thread and returns
    /// whether all matched, with the file and byte counts checked. The folder is captured first so
    /// that a product switch cannot change the target while the check runs.
    /// </summary>
    public async Task<(bool ok, int filesChecked, long bytesChecked)> VerifyGameFilesAsync(Action<int, string>? progressCallback = null)
    {
        if (IsDownloading) throw new InvalidOperationException("Wait for the download to finish before verifying files.");
        var manifest = LoadLocalManifest() ?? throw new InvalidOperationException("Install the simulator before verifying its files.");
        var directory = GameDirectory;
        return await Task.Run(() => InstallIntegrity.VerifyAsync(directory, manifest, progressCallback));
    }

    /// <summary>
    /// Forces every file to be rewritten through the normal download path.
    /// </summary>
    public async Task RepairGameFilesAsync()
    {
        if (IsDownloading) throw new InvalidOperationException("A download is already in progress.");
        await StartDownloadAsync(repair: true);
    }

    /// <summary>
    /// Moves the current install to "&lt;newLibraryPath&gt;/&lt;library key&gt;" and records the
    /// new library in settings. An empty path or the current folder is ignored; the comparison is
    /// on path strings.
    /// </summary>
    public void SetInstallLocation(string newLibraryPath)
    {
        var currentDirectory = GameDirectory;
        if (string.IsNullOrEmpty(newLibraryPath)) return;
        var newGameDir = Path.Combine(newLibraryPath, _currentLibraryKey);
        if (newGameDir == currentDirectory) return;
        if (IsDownloading || IsGameRunning())
            throw new InvalidOperationException("Close the simulator and finish downloads before moving files.");
        if (Directory.Exists(newGameDir))
            throw new IOException("The destination already contains a folder for this simulator.");
        if (Directory.Exists(currentDirectory))
        {
            // The exception filter lets the IOException through when the target lies inside the
            // current folder, because the recursive delete at the end of the copy would also
            // remove the copy.
            try { Directory.Move(currentDirectory, newGameDir); }
            catch (IOException) when (!Path.GetFullPath(newGameDir).StartsWith(Path.GetFullPath(currentDirectory) + Path.DirectorySeparatorChar))
            {
                // Directory.Move cannot cross volumes: copy the folder, then remove the old one.
                Directory.CreateDirectory(newGameDir);
                // Directories are recreated first so that empty ones survive. File.Copy does not
                // overwrite, and the target folder was checked to be absent.
                foreach (var dir in Directory.GetDirectories(currentDirectory, "*", SearchOption.AllDirectories))
                    Directory.CreateDirectory(Path.Combine(newGameDir, Path.GetRelativePath(currentDirectory, dir)));
                foreach (var file in Directory.GetFiles(currentDirectory, "*", SearchOption.AllDirectories))
                    File.Copy(file, Path.Combine(newGameDir, Path.GetRelativePath(currentDirectory, file)));
                Directory.Delete(currentDirectory, true);
            }
        }
        // If settings cannot be saved, the files are moved back so that the folder on disk and the
        // recorded library agree. This only happens when the old folder is gone and the new one
        // exists.
        try
        {
            _settings.SetGameLibrary(_currentLibraryKey, newLibraryPath);
        }
        catch
        {
            if (Directory.Exists(newGameDir) && !Directory.Exists(currentDirectory))
            {
                Directory.Move(newGameDir, currentDirectory);
            }
            throw;
        }
        Directory.CreateDirectory(GameDirectory);
    }

    /// <summary>
    /// On macOS the location is under ~/Library/Application Support; elsewhere it is under the
    /// local application data folder. Both end in a vendor folder followed by "Games".
    /// </summary>
    public static string GetDefaultInstallLocation() =>
        Path.Combine(
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ?
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support") :
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WeldaRel", "Games");

    /// <summary>
    /// Offline play needs a finished install, a launchable executable and an unexpired offline
    /// grant for the current product.
    /// </summary>
    public bool CanPlayOffline()
    {
        if (File.Exists(Path.Combine(GameDirectory, UPDATE_IN_PROGRESS))) return false;
        if (LoadLocalManifest() is null || !HasLaunchableInstall()) return false;
        return GetOfflineAccessGrant(_currentProductId) is not null;
    }

    /// <summary>
    /// Returns 0 when there is no valid grant. Otherwise the policy counts days from the grant's
    /// expiry to now.
    /// </summary>
    public int GetOfflineDaysRemaining(string? productId = null)
    {
        var grant = GetOfflineAccessGrant(productId ?? _currentProductId);
        return grant is null ? 0 : OfflineAccessPolicy.DaysRemaining(grant.ExpiresAt, DateTime.UtcNow);
    }

    /// <summary>
    /// Grants are stored per product id. An expired grant counts as absent but stays in settings
    /// until a later profile refresh or logout changes them.
    /// </summary>
    private OfflineAccessGrant? GetOfflineAccessGrant(string productId)
    {
        if (!_settings.Auth.OfflineAccess.TryGetValue(productId, out var grant)) return null;
        return OfflineAccessPolicy.IsValid(grant.ExpiresAt, DateTime.UtcNow) ? grant : null;
    }

    /// <summary>
    /// On macOS any top-level ".app" bundle counts. Elsewhere any top-level ".exe" whose name does
    /// not start with "Unity" counts, which is the same rule LaunchGame uses to pick the
    /// executable.
    /// </summary>
    private bool HasLaunchableInstall()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return Directory.GetDirectories(GameDirectory, "*.app").Length > 0;

        return Directory.GetFiles(GameDirectory, "*.exe", SearchOption.TopDirectoryOnly)
            .Where(f => !Path.GetFileName(f).StartsWith("Unity", StringComparison.OrdinalIgnoreCase))
            .ToArray().Length > 0;
    }

    public bool IsBranchUnlocked(string branchId)
    {
        // A branch in the server's cached unlocked list always counts. Locally stored unlocks
        // never count for "client-" branches, so those need the server list.
        if (_availableVersions.TryGetValue(_currentProductId, out var serverVersions) &&
            serverVersions.Any(v => v.BranchId == branchId))
            return true;
        return !branchId.StartsWith("client-", StringComparison.Ordinal) && _gameSettings.IsBranchUnlocked(branchId);
    }

    /// <summary>
    /// Returns the unlocked branches of a product and caches them. A signed-out user gets only the
    /// public "Standard" branch, and any error returns the last cached list or an empty one.
    /// </summary>
    public async Task<List<GameVersionChoice>> GetAvailableVersionsAsync(string productId)
    {
        try
        {
            var tokens = await GetValidTokensAsync();
            if (tokens is null)
            {
                var publicVersions = new List<GameVersionChoice>
                {
                    new() { BranchId = "public", Name = "Standard" }
                };
                _availableVersions[productId] = publicVersions;
                return publicVersions;
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, $"{ApiUrl}/api/depot/branches?productId={Uri.EscapeDataString(productId)}&platform={GetPlatform()}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.IdToken);
            using var response = await _http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var versions = new List<GameVersionChoice>();
            // Locked branches are skipped. A missing "branchId" or "name" property throws and
            // falls into the cached fallback.
            foreach (var branch in document.RootElement.GetProperty("branches").EnumerateArray())
            {
                if (!branch.GetProperty("isUnlocked").GetBoolean()) continue;
                versions.Add(new GameVersionChoice
                {
                    BranchId = branch.GetProperty("branchId").GetString()!,
                    Name = branch.GetProperty("name").GetString() ?? "Game version",
                    Version = branch.TryGetProperty("version", out var version) ? version.GetString() : null,
                });
            }
            _availableVersions[productId] = versions;
            return versions;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[Branches] {ex.Message}");
            return _availableVersions.TryGetValue(productId, out var cached) ? cached : [];
        }
    }

    /// <summary>
    /// Lists pinnable releases of a branch for the current platform. Unlike the branch list, HTTP
    /// and parse errors propagate to the caller.
    /// </summary>
    public async Task<List<GameReleaseChoice>> GetAvailableReleasesAsync(string productId, string branch)
    {
        var platform = GetPlatform();
        var url = $"{ApiUrl}/api/depot/{Uri.EscapeDataString(productId)}/manifests/{platform}/{Uri.EscapeDataString(branch)}";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Only non-public branches need a bearer token, and being signed out is an error here.
        if (!string.Equals(branch, "public", StringComparison.OrdinalIgnoreCase))
        {
            var tokens = await GetValidTokensAsync();
            if (tokens is null) throw new InvalidOperationException("Sign in to view this game's releases.");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.IdToken);
        }
        using var response = await _http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var releases = new List<GameReleaseChoice>();
        foreach (var manifest in document.RootElement.GetProperty("manifests").EnumerateArray())
        {
            var version = manifest.GetProperty("version").GetString();
            // Versions that fail IsValidReleaseVersion are dropped, so every listed release can
            // later be pinned.
            if (version is null || !IsValidReleaseVersion(version)) continue;
            var manifestBranch = manifest.TryGetProperty("branch", out var actualBranch) ? actualBranch.GetString() : null;
            var manifestProductId = manifest.TryGetProperty("productId", out var actualProduct) ? actualProduct.GetString() : null;
            var manifestPlatform = manifest.TryGetProperty("platform", out var actualPlatform) ? actualPlatform.GetString() : null;
            // Entries naming another branch, product or platform are dropped. Entries that omit
            // these fields are kept.
            if (manifestBranch is not null && manifestBranch != branch) continue;
            if (manifestProductId is not null && manifestProductId != productId) continue;
            if (manifestPlatform is not null && manifestPlatform != platform) continue;
            releases.Add(new GameReleaseChoice
            {
                Version = version,
                CreatedAt = manifest.TryGetProperty("createdAt", out var created) &&
                            created.ValueKind == JsonValueKind.String && created.TryGetDateTime(out var date) ? date : null,
                IsActive = manifest.TryGetProperty("isActive", out var isActive) && isActive.ValueKind == JsonValueKind.True,
            });
        }
        // DistinctBy keeps the first entry for each version string.
        return releases.DistinctBy(release => release.Version).ToList();
    }

    /// <summary>
    /// A version must start with an ASCII letter or digit and contain only letters, digits, '-',
    /// '.' and '_', up to 128 characters, so it stays a single plain URL path segment. "1.4.2-rc_1"
    /// passes; ".x", "1/2" and "" fail.
    /// </summary>
    private static bool IsValidReleaseVersion(string version)
    {
        return !string.IsNullOrEmpty(version) &&
               version.Length <= 128 &&
               char.IsAsciiLetterOrDigit(version[0]) &&
               version.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
    }

    /// <summary>
    /// Returns false on any failure, including being signed out or a network error. Success needs a
    /// 2xx response without an "error" property, and the unlock is then stored in the current
    /// library key's settings.
    /// </summary>
    public async Task<bool> UnlockBranchAsync(string branchId, string password)
    {
        try
        {
            var tokens = await GetValidTokensAsync();
            if (tokens is null) return false;
            var content = new StringContent(JsonSerializer.Serialize(new { branchId, password }), Encoding.UTF8, "application/json");
            var request = new HttpRequestMessage(HttpMethod.Post, $"{ApiUrl}/api/depot/branch/unlock") { Content = content };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.IdToken);
            var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return false;
            using var result = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (result.RootElement.TryGetProperty("error", out _)) return false;
            _gameSettings.UnlockBranch(branchId);
            _settings.SaveGame(_currentLibraryKey);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Fetches release notes. The branch is always the current Branch, even when another productId
    /// is given, and any failure yields an empty list.
    /// </summary>
    public async Task<List<ChangelogEntry>> GetChangelogAsync(string? productId = null, int limit = 5)
    {
        var productToFetch = productId ?? _currentProductId;
        try
        {
            var platform = GetPlatform();
            var url = $"{ApiUrl}/api/depot/{productToFetch}/changelog?platform={platform}&branch={Branch}&limit={limit}";
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.Equals(Branch, "public", StringComparison.OrdinalIgnoreCase))
            {
                var tokens = await GetValidTokensAsync();
                if (tokens == null) return [];
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.IdToken);
            }
            var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return [];
            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var entries = new List<ChangelogEntry>();
            var root = doc.RootElement;
            if (root.TryGetProperty("changelog", out var changelog))
            {
                foreach (var item in changelog.EnumerateArray())
                {
                    entries.Add(new ChangelogEntry
                    {
                        Version = item.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "",
                        Date = item.TryGetProperty("createdAt", out var d) ? d.GetString() ?? "" : "",
                        Notes = item.TryGetProperty("releaseNotes", out var n) ? n.GetString() ?? "" : ""
                    });
                }
            }
            return entries;
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Starts the current game. It returns true when the game is already running, was just started,
    /// or was started within the last five seconds. It returns false when an update is unfinished,
    /// a download runs, no executable exists or starting fails, and only the last case sets
    /// LastLaunchError.
    /// </summary>
    public virtual bool LaunchGame(string? extraArgs = null)
    {
        LastLaunchError = null;
        if (File.Exists(Path.Combine(GameDirectory, UPDATE_IN_PROGRESS))) return false;
        if (IsDownloading) return false;
        try
        {
            if (IsGameRunning()) return true;
            var now = DateTime.UtcNow;
            // A repeated click on the same library key within five seconds returns true without
            // starting a second process.
            if (_lastLaunchedProductId == _currentLibraryKey && now - _lastLaunchAttemptUtc < TimeSpan.FromSeconds(5))
            {
                return true;
            }
            // Saved launch options come first, then the caller's arguments, with blank parts
            // dropped: "-windowed" plus "-vr" gives "-windowed -vr".
            extraArgs = string.Join(' ', new[] { _gameSettings.LaunchOptions, extraArgs }
                .Where(arg => !string.IsNullOrWhiteSpace(arg)));
            string? exePath;
            ProcessStartInfo startInfo;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // "open -W" keeps the open process alive until the app quits, which gives
                // ObserveGameExitAsync a process to wait on. Arguments after "--args" go to the
                // app.
                var appDirs = Directory.GetDirectories(GameDirectory, "*.app");
                if (appDirs.Length == 0) return false;
                exePath = appDirs[0];
                startInfo = new ProcessStartInfo
                {
                    FileName = "open",
                    Arguments = string.IsNullOrEmpty(extraArgs) ? $"-W \"{exePath}\"" : $"-W \"{exePath}\" --args {extraArgs}",
                    UseShellExecute = false
                };
            }
            else
            {
                // The executable is the first top-level ".exe" returned that is not named
                // "Unity…", matching HasLaunchableInstall.
                var exeFiles = Directory.GetFiles(GameDirectory, "*.exe", SearchOption.TopDirectoryOnly)
                    .Where(f => !Path.GetFileName(f).StartsWith("Unity", StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                if (exeFiles.Length == 0) return false;
                exePath = exeFiles[0];
                startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = extraArgs ?? string.Empty,
                    WorkingDirectory = GameDirectory,
                    UseShellExecute = true
                };
            }

            // A previous Hub instance can remain open after an update. Do not
            // blindly Process.Start a second game instance in that case.
            if (OperatingSystem.IsWindows() && IsProcessRunningForPath(exePath))
            {
                var runningManifest = LoadLocalManifest();
                StatusChanged?.Invoke(LauncherState.Running, runningManifest is null ? null : FormatVersion(runningManifest), null, "Running");
                return true;
            }

            var launchedProductId = _currentLibraryKey;
            var launchedDirectory = GameDirectory;
            var launchAccount = _settings.Auth.Tokens;
            // For the default product without machine activation, the game gets one extra
            // argument: a signed-out flag, or the broker's launch arguments when a user session
            // exists.
            if (_currentProductId == "weldarel" && !IsMachineActivated)
            {
                var launchArgumentValue = "--vds-hub-signed-out";
                if (launchAccount is not null)
                {
                    // The broker asks this callback for tokens. It returns null once the account
                    // that launched the game is no longer the stored one, checked before the
                    // refresh, and also when the stored token changed during the refresh.
                    var broker = new HubSessionBroker(async () =>
                    {
                        Task<VDSTokens?> refreshTask;
                        lock (_authStateLock)
                        {
                            if (!ReferenceEquals(_settings.Auth.Tokens, launchAccount)) return null;
                            refreshTask = GetValidTokensAsync();
                        }
                        var refreshed = await refreshTask;
                        lock (_authStateLock) return refreshed is not null && _settings.Auth.Tokens?.IdToken == refreshed.IdToken ? refreshed : null;
                    }, new MachineLicenceJson());
                    _sessionBrokers.Add(broker);
                    launchArgumentValue = broker.LaunchArguments;
                }
                startInfo.Arguments = $"{startInfo.Arguments} {launchArgumentValue}";
                // On macOS with no extra arguments, the earlier Arguments lack "--args", so they
                // are rebuilt to deliver the flag to the app rather than to open.
                if (OperatingSystem.IsMacOS() && string.IsNullOrEmpty(extraArgs))
                {
                    startInfo.Arguments = $"-W \"{exePath}\" --args {launchArgumentValue}";
                }
            }

            // Process.Start can return null under shell execution when no new process was created.
            // That case counts as a failed launch without an error message.
            var process = Process.Start(startInfo);
            if (process == null) return false;
            // The process is recorded before the status event so that IsGameRunning is already
            // true for listeners.
            _runningGames[launchedProductId] = process;
            _lastLaunchAttemptUtc = now;
            _lastLaunchedProductId = launchedProductId;
            var manifest = LoadLocalManifest();
            StatusChanged?.Invoke(LauncherState.Running, manifest is null ? null : FormatVersion(manifest), null, "Running");
            // The watcher is started without being awaited. It catches its own errors and disposes
            // the process.
            _ = ObserveGameExitAsync(process, launchedProductId, launchedDirectory);
            return true;
        }
        catch (Exception ex)
        {
            LastLaunchError = DescribeLaunchFailure(ex);
            LogLaunchFailure(ex);
            return false;
        }
    }

    /// <summary>
    /// Win32 errors get their native code in hexadecimal with a "0x" prefix. Two specific codes get
    /// a security-policy message saying repair will not help, and other exceptions get a generic
    /// text.
    /// </summary>
    public static string DescribeLaunchFailure(Exception ex)
    {
        if (ex is Win32Exception native)
        {
            var code = $"0x{native.NativeErrorCode:X}";
            return native.NativeErrorCode switch
            {
                1260 or 4551 => "Windows blocked the simulator from starting (security policy, error " + code + "). Its files " +
                                "are intact, so verify or repair will not help. Check Smart App Control in Windows Security.",
                _ => $"Windows could not start the simulator: {native.Message} (error {code}).",
            };
        }
        return "Could not launch the simulator: " + ex.Message;
    }

    /// <summary>
    /// Appends a UTC ISO-8601 line to launch-errors.log in the settings folder. The file is deleted
    /// first once it exceeds 256 KiB, so the log restarts instead of growing.
    /// </summary>
    private void LogLaunchFailure(Exception ex)
    {
        try
        {
            var path = Path.Combine(_settings.BaseDirectory, "launch-errors.log");
            var code = ex is Win32Exception native ? $" (0x{native.NativeErrorCode:X})" : "";
            if (File.Exists(path) && new FileInfo(path).Length > 256 * 1024) File.Delete(path);
            File.AppendAllText(
                path,
                $"{DateTime.UtcNow:O} {_currentProductId} {GameDirectory}: {ex.GetType().Name}{code}: {ex.Message}{Environment.NewLine}");
        }
        catch
        {
            // Diagnostics must never disturb launching.
        }
    }

    /// <summary>
    /// Completes when every broker's Completion task does, and immediately when no broker exists.
    /// </summary>
    public Task WaitForSessionHandoffAsync() => Task.WhenAll(_sessionBrokers.Select(broker => broker.Completion));

    /// <summary>
    /// Matches running processes by executable name. On Windows the full main-module path must also
    /// match, compared case-insensitively, so a same-named program elsewhere does not count.
    /// Processes that cannot be inspected count as not matching.
    /// </summary>
    private static bool IsProcessRunningForPath(string executablePath)
    {
        try
        {
            var processName = Path.GetFileNameWithoutExtension(executablePath);
            if (string.IsNullOrWhiteSpace(processName)) return false;

            return Process.GetProcessesByName(processName).Any(process =>
            {
                try
                {
                    if (process.HasExited) return false;
                    return !RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ||
                           string.Equals(process.MainModule?.FileName, executablePath, StringComparison.OrdinalIgnoreCase);
                }
                catch { return false; }
            });
        }
        catch { return false; }
    }

    /// <summary>
    /// Waits for the game to exit and removes its record. Status is reported only if that library
    /// key is still selected, using the folder captured at launch.
    /// </summary>
    private async Task ObserveGameExitAsync(Process process, string productId, string directory)
    {
        try
        {
            await process.WaitForExitAsync();
            // Any non-zero exit code is treated as a failed start, and the update check afterwards
            // is skipped.
            var failedToStart = process.ExitCode != 0;
            _runningGames.TryRemove(productId, out _);
            if (_currentLibraryKey != productId) return;
            var manifest = LoadLocalManifest(directory);
            StatusChanged?.Invoke(LauncherState.Ready, manifest is null ? null : FormatVersion(manifest), null,
                failedToStart ? "The simulator closed unexpectedly. Try again or verify its files." : "Ready to play");
            if (!failedToStart) await CheckForUpdatesAsync();
        }
        catch (Exception ex) { Debug.WriteLine($"[Launcher] Game process monitoring failed: {ex.Message}"); }
        finally { process.Dispose(); }
    }

    /// <summary>
    /// HasExited throws for processes that cannot be queried, and that case counts as not running.
    /// </summary>
    private bool IsGameRunning()
    {
        if (!_runningGames.TryGetValue(_currentLibraryKey, out var process)) return false;
        try { return !process.HasExited; }
        catch { return false; }
    }

    /// <summary>
    /// Fetches at most six news items. A missing "id" or "title" throws and the whole result
    /// becomes an empty list, while a missing category defaults to "news".
    /// </summary>
    public async Task<List<NewsItem>> GetNewsAsync()
    {
        try
        {
            var url = $"{ApiUrl}/api/news?limit=6";
            var json = await _http.GetStringAsync(url);
            using var doc = JsonDocument.Parse(json);
            var news = doc.RootElement.GetProperty("news");
            var items = new List<NewsItem>();
            foreach (var item in news.EnumerateArray())
            {
                items.Add(new NewsItem
                {
                    Id = item.GetProperty("id").GetString() ?? "",
                    Title = item.GetProperty("title").GetString() ?? "",
                    Category = item.TryGetProperty("category", out var c) ? c.GetString() ?? "news" : "news",
                    ImageUrl = item.TryGetProperty("imageUrl", out var img) ? img.GetString() : null,
                    Url = item.TryGetProperty("url", out var u) ? u.GetString() : null
                });
            }
            return items;
        }
        catch
        {
            return [];
        }
    }

    public void SetBranch(string branch) => SaveGamePreferences(branch, _gameSettings.LaunchOptions);

    /// <summary>
    /// The pin is kept only when the branch is unchanged. When autoUpdate is omitted it defaults to
    /// the current effective value, which is false while pinned.
    /// </summary>
    public void SaveGamePreferences(string branch, string? launchOptions, bool? autoUpdate = null) =>
        SaveGameReleasePreferences(branch, launchOptions, autoUpdate ?? AutoUpdate, branch == Branch ? PinnedVersion : null);

    /// <summary>
    /// Validates, applies and saves branch, launch options, auto-update and pin together. A running
    /// game blocks only release changes, and a branch-specific library key may not change its
    /// branch.
    /// </summary>
    public void SaveGameReleasePreferences(string branch, string? launchOptions, bool autoUpdate, string? pinnedVersion)
    {
        if (IsDownloading) throw new InvalidOperationException("Wait for the download to finish before changing settings.");
        if (IsGameRunning() && (branch != Branch || pinnedVersion != PinnedVersion))
            throw new InvalidOperationException("Close the simulator before changing its release.");
        if (_currentLibraryKey != _currentProductId && branch != Branch)
            throw new InvalidOperationException("Choose another game from the library to change client builds.");
        if (!IsBranchUnlocked(branch))
            throw new InvalidOperationException("Unlock this branch before selecting it.");
        if (pinnedVersion is not null && !IsValidReleaseVersion(pinnedVersion))
            throw new InvalidOperationException("Choose a valid release from the version list.");

        // The old values are kept so that a failed save restores memory to what is on disk.
        var previousBranch = _gameSettings.Branch;
        var previousLaunchOptions = _gameSettings.LaunchOptions;
        var previousAutoUpdate = _gameSettings.AutoUpdate;
        var previousPinnedVersion = PinnedVersion;
        _gameSettings.Branch = branch;
        _gameSettings.LaunchOptions = launchOptions;
        _gameSettings.PinnedVersion = pinnedVersion;
        // A pin always turns automatic updating off.
        _gameSettings.AutoUpdate = autoUpdate && pinnedVersion is null;
        try { _settings.SaveGame(_currentLibraryKey); }
        catch
        {
            _gameSettings.Branch = previousBranch;
            _gameSettings.LaunchOptions = previousLaunchOptions;
            _gameSettings.AutoUpdate = previousAutoUpdate;
            _gameSettings.PinnedVersion = previousPinnedVersion;
            throw;
        }
        // Makes any update check in flight drop its result for the old selection.
        _updateCheckId++;
    }

    /// <summary>
    /// A relative path such as "/account" is prefixed with ApiUrl, and the "http" test also accepts
    /// "https". Failures to start a browser are ignored.
    /// </summary>
    public void OpenUrl(string url)
    {
        try
        {
            if (!url.StartsWith("http")) url = ApiUrl + url;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                Process.Start("open", url);
            }
            else
            {
                Process.Start("xdg-open", url);
            }
        }
        catch { }
    }

    /// <summary>
    /// Runs the browser sign-in. A local callback server listens on a loopback port, the login URL
    /// from the server is opened, and the token callback is awaited. The method returns true or
    /// throws; timeouts become "Login timed out" and the callback server is always stopped.
    /// </summary>
    public async Task<bool> LoginAsync()
    {
        using var callbackServer = new HttpListenerLoginCallbackServer();
        try
        {
            int preferredPort = callbackServer.Start(CALLBACK_PORT_MIN, CALLBACK_PORT_MAX);

            // Request login URL from server with callback host/port in query params
            var startUrl = $"{ApiUrl}/api/login/start?callback_port={preferredPort}&callback_host=127.0.0.1";
            var loginResponse = await _http.GetStringAsync(startUrl);

            using var doc = JsonDocument.Parse(loginResponse);
            var loginUrl = doc.RootElement.GetProperty("url").GetString();

            if (string.IsNullOrEmpty(loginUrl))
            {
                throw new Exception("Invalid login URL from server");
            }

            OpenUrl(loginUrl);

            // The user has five minutes to finish signing in.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            var result = await callbackServer.WaitForCallbackAsync(cts.Token);

            if (!result.Success || string.IsNullOrEmpty(result.IdToken))
            {
                throw new Exception(result.Error ?? "Login failed");
            }

            // Expiry is counted from now. Without a positive "expires in" value, one hour is
            // assumed.
            var tokens = new VDSTokens
            {
                IdToken = result.IdToken,
                AccessToken = result.AccessToken,
                RefreshToken = result.RefreshToken,
                ExpiresAt = DateTime.UtcNow.AddSeconds(result.ExpiresIn > 0 ? result.ExpiresIn : 3600)
            };

            // The new token object replaces the old one under the lock, so code awaiting with the
            // old reference notices the change.
            lock (_authStateLock)
            {
                _settings.Auth.Tokens = StoredTokens.FromVDSTokens(tokens);
                _settings.SaveAuth();
            }
            return true;
        }
        catch (OperationCanceledException)
        {
            throw new Exception("Login timed out");
        }
        finally
        {
            callbackServer.Stop();
        }
    }

    /// <summary>
    /// Disposes the session brokers first so that a running game can no longer obtain tokens, then
    /// clears branch data, tokens, email and offline grants. Machine activation is left as it is.
    /// </summary>
    public void Logout()
    {
        foreach (var broker in _sessionBrokers) broker.Dispose();
        _availableVersions.Clear();
        lock (_authStateLock)
        {
            _settings.Auth.Tokens = null;
            _settings.Auth.LastEmail = null;
            _settings.Auth.OfflineAccess.Clear();
            _settings.SaveAuth();
        }
    }

    /// <summary>
    /// Fetches the signed-in profile and caches offline grants from it. It returns null when there
    /// are no tokens, on any error, or if the account or machine mode changed while waiting.
    /// </summary>
    public async Task<VDSUserProfile?> GetUserProfileAsync()
    {
        var tokens = await GetValidTokensAsync();
        if (tokens == null) return null;
        StoredTokens? session;
        bool machine;
        // Snapshots the session object and the mode. In user mode the tokens obtained must still
        // be the stored ones, since otherwise a concurrent change happened during refresh.
        lock (_authStateLock) { session = _settings.Auth.Tokens; machine = IsMachineActivated; if (!machine && session?.IdToken != tokens.IdToken) return null; }

        try
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"{ApiUrl}/api/me");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.IdToken);
            var response = await _http.SendAsync(request);
            // The same check follows each await, so one account's profile is never cached under
            // another.
            if (!ReferenceEquals(_settings.Auth.Tokens, session) || IsMachineActivated != machine) return null;
            if (!response.IsSuccessStatusCode)
            {
                // A 401 drops the stored tokens, but only if they are still the ones this request
                // used.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    lock (_authStateLock)
                    {
                        if (!ReferenceEquals(_settings.Auth.Tokens, session) || IsMachineActivated != machine) return null;
                        _settings.Auth.Tokens = null;
                        _settings.SaveAuth();
                    }
                }
                return null;
            }

            var json = await response.Content.ReadAsStringAsync();
            if (!ReferenceEquals(_settings.Auth.Tokens, session) || IsMachineActivated != machine) return null;
            var profile = ParseUserProfile(json);

            lock (_authStateLock)
            {
                if (!ReferenceEquals(_settings.Auth.Tokens, session) || IsMachineActivated != machine) return null;
                if (profile is not null) CacheOfflineAccess(profile);
                return profile;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// After activation, user tokens and offline grants are cleared and the machine's email becomes
    /// the last known email.
    /// </summary>
    public async Task ActivateMachineAsync(string code)
    {
        if (_machine is null) throw new PlatformNotSupportedException("Machine activation requires Windows.");
        await _machine.ActivateAsync(code, default);
        lock (_authStateLock)
        {
            _settings.Auth.Tokens = null;
            _settings.Auth.OfflineAccess.Clear();
            _settings.Auth.LastEmail = _machine.Email;
            _settings.SaveAuth();
        }
    }

    /// <summary>
    /// Returns usable tokens or null. Machine activation comes first, then the stored user tokens,
    /// which are refreshed once they expire within 60 seconds: expiry at 12:00:30 with the clock at
    /// 12:00:00 triggers a refresh.
    /// </summary>
    private async Task<VDSTokens?> GetValidTokensAsync()
    {
        if (IsMachineActivated)
        {
            // A machine API error clears the offline grants and returns null.
            try { return await _machine!.GetValidTokensAsync(default); }
            catch (ApiException)
            {
                _settings.Auth.OfflineAccess.Clear();
                _settings.SaveAuth();
                return null;
            }
        }

        var stored = _settings.Auth.Tokens;
        if (stored == null) return null;

        if (DateTime.UtcNow.AddSeconds(60) >= stored.ExpiresAt)
        {
            // Without a refresh token an expiring session cannot continue, so it is dropped, but
            // only if no other code replaced it meanwhile.
            if (string.IsNullOrEmpty(stored.RefreshToken))
            {
                lock (_authStateLock)
                {
                    if (ReferenceEquals(_settings.Auth.Tokens, stored))
                    {
                        _settings.Auth.Tokens = null;
                        _settings.SaveAuth();
                    }
                }
                return null;
            }
            // A copy made before refreshing serves as the fallback below.
            var tokensBeforeRefresh = stored.ToVDSTokens();
            try
            {
                return await RefreshTokensAsync();
            }
            catch (AuthenticationException)
            {
                lock (_authStateLock)
                {
                    if (ReferenceEquals(_settings.Auth.Tokens, stored))
                    {
                        _settings.Auth.Tokens = null;
                        _settings.SaveAuth();
                    }
                }
                return null;
            }
            catch
            {
                return ReferenceEquals(_settings.Auth.Tokens, stored) && tokensBeforeRefresh.ExpiresAt > DateTime.UtcNow ? tokensBeforeRefresh : null;
            }
        }

        return stored.ToVDSTokens();
    }

    /// <summary>
    /// Exchanges the stored refresh token for new tokens and stores them. If the stored token
    /// object changes during any await, it throws OperationCanceledException so a result for
    /// another account is never saved.
    /// </summary>
    private async Task<VDSTokens> RefreshTokensAsync()
    {
        var currentTokens = _settings.Auth.Tokens;
        if (currentTokens?.RefreshToken == null)
            throw new Exception("No refresh token");

        var content = new StringContent(
            JsonSerializer.Serialize(new { refresh_token = currentTokens.RefreshToken }),
            Encoding.UTF8, "application/json");

        var response = await _http.PostAsync($"{ApiUrl}/api/login/refresh", content);
        if (!ReferenceEquals(_settings.Auth.Tokens, currentTokens))
            throw new OperationCanceledException("The account changed during token refresh.");
        if (!response.IsSuccessStatusCode)
        {
            // 400, 401 and 403 mean the refresh token is rejected, which signs the user out. Other
            // statuses are treated as temporary and leave the session in place.
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.BadRequest)
                throw new AuthenticationException("Token refresh failed");
            throw new HttpRequestException($"Token refresh failed: {(int)response.StatusCode}");
        }

        var json = await response.Content.ReadAsStringAsync();
        if (!ReferenceEquals(_settings.Auth.Tokens, currentTokens))
            throw new OperationCanceledException("The account changed during token refresh.");
        using var doc = JsonDocument.Parse(json);
        // A non-empty string "id_token" is required. The refresh token is reused and the expiry
        // defaults to one hour.
        if (!doc.RootElement.TryGetProperty("id_token", out var idTokenElement) ||
            idTokenElement.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(idTokenElement.GetString()))
        {
            throw new HttpRequestException("Invalid token refresh response");
        }
        var refreshedTokens = new StoredTokens
        {
            IdToken = idTokenElement.GetString()!,
            AccessToken = doc.RootElement.TryGetProperty("access_token", out var accessToken) ? accessToken.GetString() : null,
            RefreshToken = currentTokens.RefreshToken,
            ExpiresAt = DateTime.UtcNow.AddSeconds(doc.RootElement.TryGetProperty("expires_in", out var expiresIn) ? expiresIn.GetInt32() : 3600)
        };
        // The final check and the swap happen under the lock, so a logout cannot slip in between
        // them.
        lock (_authStateLock)
        {
            if (!ReferenceEquals(_settings.Auth.Tokens, currentTokens))
                throw new OperationCanceledException("The account changed during token refresh.");
            _settings.Auth.Tokens = refreshedTokens;
            _settings.SaveAuth();
            return refreshedTokens.ToVDSTokens();
        }
    }

    /// <summary>
    /// Turns profile capabilities into offline grants and saves them. In machine mode no grants are
    /// kept. Grants for products missing from the profile stay untouched.
    /// </summary>
    private void CacheOfflineAccess(VDSUserProfile profile)
    {
        if (IsMachineActivated)
        {
            _settings.Auth.OfflineAccess.Clear();
            _settings.Auth.LastEmail = _machine!.Email;
            _settings.SaveAuth();
            return;
        }
        var now = DateTime.UtcNow;
        // Keeps the previous email when the profile has none.
        _settings.Auth.LastEmail = profile.Email ?? _settings.Auth.LastEmail;

        foreach (var (productId, subscription) in profile.Capabilities?.productSubscriptions ?? [])
        {
            // The policy decides per subscription whether to grant offline access and for how
            // long. Grants that would already be expired are skipped.
            if (!OfflineAccessPolicy.CanGrantAccess(subscription)) continue;
            var expiresAt = OfflineAccessPolicy.CalculateExpiry(subscription, now);
            if (!OfflineAccessPolicy.IsValid(expiresAt, now)) continue;

            _settings.Auth.OfflineAccess[productId] = new OfflineAccessGrant
            {
                ProductId = productId,
                Email = profile.Email,
                Status = subscription.status,
                GrantedAt = now,
                ExpiresAt = expiresAt
            };
        }

        // Treat an explicit server access capability for the current product as
        // the existing WeldaRel path and use the normal 30-day offline policy.
        var grantedProduct = profile.Capabilities?.targetProduct ?? _currentProductId;
        // Skipped when a subscription already produced a grant for that product. Otherwise the
        // grant expires 30 days from now.
        if (profile.Capabilities?.canAccessProduct == true && !_settings.Auth.OfflineAccess.ContainsKey(grantedProduct))
        {
            _settings.Auth.OfflineAccess[grantedProduct] = new OfflineAccessGrant
            {
                ProductId = grantedProduct,
                Email = profile.Email,
                Status = "active",
                GrantedAt = now,
                ExpiresAt = now.AddDays(30)
            };
        }
        _settings.SaveAuth();
    }

    /// <summary>
    /// Missing sections leave defaults, but a present value of the wrong JSON type throws, and
    /// GetUserProfileAsync turns that into null. Subscriptions are read only when they form a JSON
    /// object keyed by product id.
    /// </summary>
    private static VDSUserProfile? ParseUserProfile(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var profile = new VDSUserProfile();

        if (root.TryGetProperty("user", out var user))
        {
            profile.Id = user.TryGetProperty("id", out var id) ? id.GetString() : null;
            profile.Email = user.TryGetProperty("email", out var email) ? email.GetString() : null;
            profile.Name = user.TryGetProperty("name", out var name) ? name.GetString() : null;
        }

        if (root.TryGetProperty("capabilities", out var caps))
        {
            profile.Capabilities = new VDSCapabilities
            {
                canAccessProduct = caps.TryGetProperty("canAccessProduct", out var ca) && ca.GetBoolean(),
                targetProduct = caps.TryGetProperty("targetProduct", out var tp) ? tp.GetString() : null,
                activeSessions = caps.TryGetProperty("activeSessions", out var sess) ? sess.GetInt32() : 0
            };
            if (caps.TryGetProperty("productSubscriptions", out var subs) && subs.ValueKind == JsonValueKind.Object)
            {
                profile.Capabilities.productSubscriptions = [];
                foreach (var sub in subs.EnumerateObject())
                {
                    profile.Capabilities.productSubscriptions[sub.Name] = new ProductSubscription
                    {
                        status = sub.Value.TryGetProperty("status", out var st) ? st.GetString() : null,
                        trialDaysLeft = sub.Value.TryGetProperty("trialDaysLeft", out var td) ? td.GetInt32() : 0,
                        isActive = sub.Value.TryGetProperty("isActive", out var ia) && ia.GetBoolean(),
                        isTrialActive = sub.Value.TryGetProperty("isTrialActive", out var ita) && ita.GetBoolean(),
                        canAccess = sub.Value.TryGetProperty("canAccess", out var cna) && cna.GetBoolean(),
                        trialEndsAt = sub.Value.TryGetProperty("trialEndsAt", out var te) ? te.GetString() : null
                    };
                }
            }
        }

        if (root.TryGetProperty("stats", out var stats))
        {
            profile.PlaytimeSeconds = stats.TryGetProperty("playtimeSeconds", out var pt) ? pt.GetInt32() : 0;
        }

        return profile;
    }

    /// <summary>
    /// Asks the server for the newest launcher version for this platform. A newer version sets the
    /// update properties and returns true. Any error or no newer version clears only the available
    /// and mandatory flags.
    /// </summary>
    public async Task<bool> CheckForLauncherUpdateAsync()
    {
        try
        {
            var platform = GetPlatform();
            var url = $"{ApiUrl}/api/launcher/version?platform={platform}";
            var json = await _http.GetStringAsync(url);
            using var doc = JsonDocument.Parse(json);
            // A missing version becomes "0.0.0", which is never newer.
            var version = doc.RootElement.GetProperty("version").GetString() ?? "0.0.0";

            if (IsNewerVersion(version, LAUNCHER_VERSION))
            {
                LauncherUpdateAvailable = true;
                LauncherUpdateMandatory = doc.RootElement.TryGetProperty("mandatory", out var mandatory) && mandatory.GetBoolean();
                LatestLauncherVersion = version;

                // Download URLs are required once a newer version exists. A missing entry throws
                // and the update is reported as unavailable.
                var downloads = doc.RootElement.GetProperty("downloads");
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    LauncherDownloadUrl = downloads.GetProperty("macos").GetString() ?? "";
                }
                else
                {
                    LauncherDownloadUrl = downloads.GetProperty("windows").GetString() ?? "";
                }
                return true;
            }
        }
        catch { }

        LauncherUpdateAvailable = false;
        LauncherUpdateMandatory = false;
        return false;
    }

    /// <summary>
    /// Downloads the installer to a fixed temp file name, starts it (on Windows with "/S") and ends
    /// the process, so on success this method never returns. On failure the temp file is removed
    /// and the error is rethrown with an "Update failed" prefix.
    /// </summary>
    public async Task UpdateLauncherAsync(Action<int, string>? progressCallback = null)
    {
        if (string.IsNullOrEmpty(LauncherDownloadUrl))
            throw new Exception("No update URL available");

        var isMac = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        var fileName = isMac ? "VDS-Hub.dmg" : "VDS-Hub.exe";
        var tempPath = Path.Combine(Path.GetTempPath(), fileName);

        try
        {
            await DownloadLauncherInstallerAsync(tempPath, progressCallback);

            progressCallback?.Invoke(100, "Opening installer...");

            if (isMac)
            {
                Process.Start("open", tempPath);
            }
            else
            {
                Process.Start(new ProcessStartInfo(tempPath, "/S") { UseShellExecute = true });
            }

            // Exit immediately - installer will handle replacing us
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            throw new Exception("Update failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Streams the installer to disk in 80 KiB reads. Progress is reported only when the server
    /// sends Content-Length.
    /// </summary>
    private async Task DownloadLauncherInstallerAsync(string tempPath, Action<int, string>? progressCallback)
    {
        progressCallback?.Invoke(0, "Starting download...");

        using var response = await _http.GetAsync(LauncherDownloadUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        var totalBytes = response.Content.Headers.ContentLength ?? 0;
        await using var contentStream = await response.Content.ReadAsStreamAsync();
        await using var fileStream = File.Create(tempPath);

        var buffer = new byte[81920];
        long downloadedBytes = 0;
        int bytesRead;

        while ((bytesRead = await contentStream.ReadAsync(buffer)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));
            downloadedBytes += bytesRead;

            if (totalBytes > 0)
            {
                // Multiplying before dividing keeps integer precision: 5 MB of 20 MB gives 25.
                var percent = (int)((downloadedBytes * 100) / totalBytes);
                progressCallback?.Invoke(percent, $"{FormatBytes(downloadedBytes)} / {FormatBytes(totalBytes)}");
            }
        }
    }

    /// <summary>
    /// Compares dot-separated numbers in order, treating missing parts as 0: "2.10.0" beats
    /// "2.9.1", while "2.1" and "2.1.0" are equal. Any non-numeric part makes the result false.
    /// </summary>
    private static bool IsNewerVersion(string latest, string current)
    {
        try
        {
            var latestParts = latest.Split('.').Select(int.Parse).ToArray();
            var currentParts = current.Split('.').Select(int.Parse).ToArray();

            for (int i = 0; i < Math.Max(latestParts.Length, currentParts.Length); i++)
            {
                var lv = i < latestParts.Length ? latestParts[i] : 0;
                var cv = i < currentParts.Length ? currentParts[i] : 0;
                if (lv > cv) return true;
                if (lv < cv) return false;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Fetches the latest manifest of a branch, or a specific release when version is set. It
    /// returns null on any failure except cancellation requested by the caller.
    /// </summary>
    private async Task<ChunkManager.Manifest?> GetSelectedManifest(
        string productId, string platform, string branch, string? version,
        CancellationToken cancellationToken = default)
    {
        if (version != null && !IsValidReleaseVersion(version)) return null;
        var url = $"{ApiUrl}/api/depot/{Uri.EscapeDataString(productId)}/manifest/{platform}/{Uri.EscapeDataString(branch)}";
        if (version != null) url += "/" + Uri.EscapeDataString(version);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.Equals(branch, "public", StringComparison.OrdinalIgnoreCase))
            {
                var tokens = await GetValidTokensAsync();
                if (tokens is null) return null;
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.IdToken);
            }

            using var response = await _http.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode) return null;

            var manifest = ChunkManager.DeserializeManifest(await response.Content.ReadAsStringAsync());
            // A pinned release must match the requested version, branch, product and platform
            // exactly, and a "client-" branch must use private chunks. The latest manifest is
            // taken as returned.
            if (version != null && (manifest == null || manifest.Version != version || manifest.Branch != branch ||
                manifest.ProductId != productId || manifest.Platform != platform ||
                (branch.StartsWith("client-", StringComparison.Ordinal) && !manifest.PrivateChunks)))
                return null;
            return manifest;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// Gives "1.4.2 (587)" with a build number and "1.4.2" without one.
    /// </summary>
    private static string FormatVersion(ChunkManager.Manifest manifest) =>
        string.IsNullOrEmpty(manifest.BuildNumber) ? manifest.Version : $"{manifest.Version} ({manifest.BuildNumber})";

    private ChunkManager.Manifest? LoadLocalManifest() => LoadLocalManifest(GameDirectory);

    /// <summary>
    /// A missing, unreadable or corrupt manifest returns null, which callers treat the same as not
    /// installed.
    /// </summary>
    private static ChunkManager.Manifest? LoadLocalManifest(string gameDirectory)
    {
        var path = Path.Combine(gameDirectory, ".manifest.json");
        if (!File.Exists(path)) return null;

        try
        {
            return ChunkManager.DeserializeManifest(File.ReadAllText(path));
        }
        catch { return null; }
    }

    /// <summary>
    /// Installs a manifest in phases. It plans the files, validates their chunks and fills the
    /// chunk cache from earlier downloads or the current install. It then downloads the rest in
    /// parallel, writes the marker, assembles each file from cached chunks and deletes files the
    /// manifest no longer lists. Assembly reports 90–99 percent and the caller reports 100.
    /// </summary>
    private async Task DownloadAndAssembleFiles(string productId, string gameDirectory,
        ChunkManager.Manifest serverManifest, ChunkManager.Manifest? localManifest, CancellationToken ct, bool forceRewrite = false)
    {
        // With forceRewrite the planner gets no local manifest to compare against.
        var filesToWrite = InstallDeltaPlanner.GetFilesToWrite(forceRewrite ? null : localManifest, serverManifest, gameDirectory);
        // Maps each chunk hash to its size, so a chunk used by several files is prepared and
        // counted once.
        var uniqueChunks = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var file in filesToWrite)
        {
            foreach (var chunk in file.Chunks)
            {
                // The hash is used as a cache file name, so it must be 64 hex digits, and the size
                // must be positive. Both are checked before anything is written.
                if (!IsValidChunkHash(chunk.Hash) || chunk.Size <= 0)
                    throw new InvalidDataException("Invalid chunk in manifest for " + file.Path);
                // The same hash with two different sizes rejects the whole manifest.
                if (uniqueChunks.TryGetValue(chunk.Hash, out var previousSize) && previousSize != chunk.Size)
                    throw new InvalidDataException("Conflicting chunk sizes in manifest: " + chunk.Hash);
                uniqueChunks[chunk.Hash] = chunk.Size;
            }
        }

        // Summed as long so that totals above 2 GiB do not overflow int.
        var totalPreparedSize = uniqueChunks.Values.Sum(static size => (long)size);
        long preparedBytes = 0;
        var cacheDir = Path.Combine(gameDirectory, ".chunks");
        Directory.CreateDirectory(cacheDir);
        // Indexes chunks already in the current install so unchanged data can be copied into the
        // cache rather than downloaded.
        var installedChunks = InstallDeltaPlanner.InstalledChunkIndex.Create(localManifest, gameDirectory);
        var chunksToDownload = new List<string>();
        var lastPreparationPercent = -1;

        ProgressChanged?.Invoke(0, "Checking saved download...", "");

        foreach (var chunk in uniqueChunks)
        {
            var hash = chunk.Key;
            var expectedSize = chunk.Value;
            var cachePath = Path.Combine(cacheDir, hash);

            var cacheReady = false;
            if (File.Exists(cachePath))
            {
                // A cached chunk is reused only if both its length and its SHA-256 match. Anything
                // else is deleted and prepared again.
                if (new FileInfo(cachePath).Length == expectedSize)
                {
                    var cachedData = await File.ReadAllBytesAsync(cachePath, ct);
                    cacheReady = Convert.ToHexString(SHA256.HashData(cachedData)).ToLowerInvariant() == hash;
                }
                if (!cacheReady) File.Delete(cachePath);
            }
            if (!cacheReady)
                cacheReady = await installedChunks.TrySeedCacheAsync(hash, expectedSize, cachePath, ct);

            if (cacheReady)
            {
                preparedBytes += expectedSize;
                var completePercent = DownloadProgress.CalculatePercent(preparedBytes, totalPreparedSize);
                // During preparation a report is sent only when the whole percentage changes.
                if (completePercent != lastPreparationPercent)
                {
                    lastPreparationPercent = completePercent;
                    ProgressChanged?.Invoke(completePercent, $"Resuming {FormatBytes(preparedBytes)} / {FormatBytes(totalPreparedSize)}", "");
                }
            }
            else chunksToDownload.Add(hash);
        }

        // Failed, cancelled or interrupted downloads leave verified chunks behind;
        // start the visible meter from those bytes instead of from zero every time.
        var resumedBytes = preparedBytes;
        ProgressChanged?.Invoke(
            DownloadProgress.CalculatePercent(preparedBytes, totalPreparedSize),
            resumedBytes > 0 ? $"Resuming {FormatBytes(preparedBytes)} / {FormatBytes(totalPreparedSize)}" : $"Downloading 0 B / {FormatBytes(totalPreparedSize)}",
            "");

        // Download chunks. Progress reports are throttled so they do not add
        // work to every finished chunk.
        if (chunksToDownload.Count > 0)
        {
            var downloadStartedAt = DateTime.UtcNow;
            var progressLock = new object();
            var lastProgressPercent = DownloadProgress.CalculatePercent(preparedBytes, totalPreparedSize);
            var lastProgressAt = DateTime.MinValue;

            // Called from parallel chunk tasks, so preparedBytes is read atomically and throttling
            // state is locked. The speed counts only bytes fetched in this session: 200 MB resumed
            // and 260 MB reached after 10 seconds shows 6 MB/s.
            void ReportProgress(string? message = null, bool force = false)
            {
                var current = Interlocked.Read(ref preparedBytes);
                var percent = DownloadProgress.CalculatePercent(current, totalPreparedSize);
                var now = DateTime.UtcNow;
                lock (progressLock)
                {
                    if (!force && percent == lastProgressPercent && now - lastProgressAt < PROGRESS_REPORT_INTERVAL)
                        return;

                    lastProgressPercent = percent;
                    lastProgressAt = now;
                    var elapsedSeconds = (now - downloadStartedAt).TotalSeconds;
                    var downloadedDuringSession = Math.Max(0, current - resumedBytes);
                    var speed = elapsedSeconds > 0 ? (long)(downloadedDuringSession / elapsedSeconds) : 0;
                    ProgressChanged?.Invoke(percent, message ?? $"{FormatBytes(current)} / {FormatBytes(totalPreparedSize)}",
                        speed > 0 ? $"{FormatBytes(speed)}/s" : "");
                }
            }

            // The first real error is kept and cancels the remaining chunks, so it is what the
            // user sees.
            object failureLock = new();
            Exception? firstFailure = null;
            using var downloadCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            // Downloads one chunk into the cache, honouring pause and cancellation and recording
            // the first failure.
            async ValueTask DownloadOne(string hash, CancellationToken token)
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    if (_isPaused && _pauseTcs is { } pause)
                    {
                        ReportProgress("Paused", true);
                        // WaitAsync with the token lets a cancel end the pause.
                        await pause.Task.WaitAsync(token);
                    }

                    // Private builds fetch chunks through the branch-specific private path with
                    // authentication.
                    var data = await DownloadChunkWithRetry(productId, hash, token, serverManifest.PrivateChunks ? serverManifest.Branch : null);
                    var cachePath = Path.Combine(cacheDir, hash);

                    // Each chunk is complete before it becomes a cache file. Interruptions therefore keep verified chunks instead of publishing a partial file.
                    var temporaryPath = $"{cachePath}.download-{Guid.NewGuid():N}";
                    try
                    {
                        await File.WriteAllBytesAsync(temporaryPath, data, token);
                        // After a successful move the temporary file no longer exists, so the
                        // delete in finally only removes leftovers from failures.
                        File.Move(temporaryPath, cachePath, overwrite: true);
                    }
                    finally
                    {
                        try { File.Delete(temporaryPath); } catch { }
                    }

                    Interlocked.Add(ref preparedBytes, data.Length);
                    ReportProgress();
                }
                catch (OperationCanceledException)
                {
                    // Cancellations are not recorded, so the cancellations caused by the first
                    // failure cannot replace it.
                    throw;
                }
                catch (Exception ex)
                {
                    lock (failureLock) firstFailure ??= ex;
                    downloadCts.Cancel();
                    throw;
                }
            }

            var options = new ParallelOptions { MaxDegreeOfParallelism = MAX_PARALLEL_DOWNLOADS, CancellationToken = downloadCts.Token };
            try
            {
                await Parallel.ForEachAsync(chunksToDownload, options, DownloadOne);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested && firstFailure != null)
            {
                throw new IOException(firstFailure.Message, firstFailure);
            }
            catch when (firstFailure != null)
            {
                throw new IOException(firstFailure.Message, firstFailure);
            }
            // Forced final report so the meter shows the completed total.
            ReportProgress(force: true);
        }

        ct.ThrowIfCancellationRequested();
        // Written with the target version before any installed file changes. From here on an
        // interruption leaves the marker behind.
        await File.WriteAllTextAsync(Path.Combine(gameDirectory, UPDATE_IN_PROGRESS), serverManifest.Version, ct);
        ProgressChanged?.Invoke(90, "Assembling files...", "");

        // Assemble files one by one
        var manifestFiles = new HashSet<string>(serverManifest.Files.Select(f => f.Path));
        var filesWritten = 0;
        var lastAssemblyProgress = -1;
        var lastAssemblyReportAt = DateTime.MinValue;

        foreach (var fileEntry in filesToWrite)
        {
            ct.ThrowIfCancellationRequested();

            var filePath = InstallDeltaPlanner.ResolveInstallPath(gameDirectory, fileEntry.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);

            // Write to a unique sibling file first, then move it into place.
            var temporaryPath = filePath + ".vds-update-" + Guid.NewGuid().ToString("N");
            try
            {
                // CreateNew fails if the name exists, which the unique GUID suffix avoids.
                await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    bufferSize: 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
                {
                    foreach (var chunk in fileEntry.Chunks)
                    {
                        var cachePath = Path.Combine(cacheDir, chunk.Hash);
                        // A missing or wrongly sized cached chunk aborts the whole install. The
                        // marker stays, and the next attempt rewrites every file.
                        if (!File.Exists(cachePath)) throw new InvalidDataException("Prepared chunk is missing: " + chunk.Hash);
                        var data = await File.ReadAllBytesAsync(cachePath, ct);
                        if (data.Length != chunk.Size) throw new InvalidDataException("Prepared chunk has the wrong size: " + chunk.Hash);
                        await stream.WriteAsync(data, ct);
                    }
                    await stream.FlushAsync(ct);
                }

                // Unix builds get the owner execute bit. Failing to set it is ignored.
                if (fileEntry.IsExecutable && !RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    try
                    {
                        File.SetUnixFileMode(temporaryPath, File.GetUnixFileMode(temporaryPath) | UnixFileMode.UserExecute);
                    }
                    catch { }
                }

                // Moving the finished file over the old one means the final path never holds a
                // half-written file.
                File.Move(temporaryPath, filePath, overwrite: true);
            }
            finally
            {
                try { File.Delete(temporaryPath); } catch { }
            }
            filesWritten++;
            // Maps the written files onto 90–99: 3 of 12 files gives 90 + (int)(0.25 × 9) = 92.
            // The zero branch only guards the division, since the loop never runs when there are
            // no files.
            var assemblyProgress = filesToWrite.Count == 0 ? 99 : 90 + (int)((filesWritten / (double)filesToWrite.Count) * 9);
            var now = DateTime.UtcNow;
            // Reports on a new percentage, after the time interval, or at the last file.
            if (assemblyProgress != lastAssemblyProgress || now - lastAssemblyReportAt >= PROGRESS_REPORT_INTERVAL || filesWritten == filesToWrite.Count)
            {
                lastAssemblyProgress = assemblyProgress;
                lastAssemblyReportAt = now;
                ProgressChanged?.Invoke(assemblyProgress, $"Writing files... {filesWritten}/{filesToWrite.Count}", fileEntry.Path);
            }
        }

        CleanupOldFiles(gameDirectory, manifestFiles);
    }

    /// <summary>
    /// Deletes every file in the install folder that the manifest does not list, including files
    /// users put there. The manifest, game-settings.json, the marker and the chunk cache are kept.
    /// Paths use forward slashes to match manifest entries, and every error is ignored.
    /// </summary>
    private static void CleanupOldFiles(string gameDir, HashSet<string> manifestFiles)
    {
        try
        {
            var allFiles = Directory.GetFiles(gameDir, "*", SearchOption.AllDirectories);
            foreach (var file in allFiles)
            {
                var relativePath = Path.GetRelativePath(gameDir, file).Replace("\\", "/");
                if (relativePath == ".manifest.json" || relativePath == "game-settings.json" || relativePath == UPDATE_IN_PROGRESS ||
                    relativePath.StartsWith(".chunks/") || manifestFiles.Contains(relativePath)) continue;
                try { File.Delete(file); }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Fetches one chunk and checks its SHA-256 against the hash. Rejected requests and integrity
    /// failures throw InvalidDataException at once. Timeouts, server errors, 408 and 429 are
    /// retried up to six attempts before an IOException.
    /// </summary>
    private async Task<byte[]> DownloadChunkWithRetry(string productId, string hash, CancellationToken ct, string? privateBranch = null)
    {
        Exception? lastException = null;

        for (int attempt = 0; attempt < MAX_RETRY_ATTEMPTS; attempt++)
        {
            TimeSpan? retryAfter = null;
            try
            {
                var branchSegment = privateBranch is null ? "" : $"private/{Uri.EscapeDataString(privateBranch)}/";
                var url = $"{ApiUrl}/api/depot/{Uri.EscapeDataString(productId)}/{branchSegment}chunk/{hash}";
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                if (privateBranch is not null)
                {
                    // Token lookups from up to sixteen parallel tasks go through this lock so only
                    // one refresh runs at a time.
                    await _chunkAuthLock.WaitAsync(ct);
                    try
                    {
                        var tokens = await GetValidTokensAsync();
                        if (tokens is null) throw new InvalidDataException("Sign in to download this client build.");
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.IdToken);
                    }
                    finally { _chunkAuthLock.Release(); }
                }
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each attempt gets two minutes. If that limit fires, the
                // OperationCanceledException is retried because the caller's token is not
                // cancelled.
                attemptCts.CancelAfter(TimeSpan.FromMinutes(2));
                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attemptCts.Token);
                var statusCode = (int)response.StatusCode;
                // Other 4xx responses are permanent and are not retried.
                if (statusCode is >= 400 and < 500 && response.StatusCode is not System.Net.HttpStatusCode.RequestTimeout and not System.Net.HttpStatusCode.TooManyRequests)
                    throw new InvalidDataException($"Chunk {hash[..12]} was rejected by the depot ({statusCode})");
                if (!response.IsSuccessStatusCode)
                {
                    // Retry-After is read before EnsureSuccessStatusCode throws, so the wait below
                    // can honour it.
                    retryAfter = GetRetryAfter(response.Headers.RetryAfter);
                    response.EnsureSuccessStatusCode();
                }
                var data = await response.Content.ReadAsByteArrayAsync(attemptCts.Token);

                // Verify hash
                var actualHash = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
                // A mismatch is not retried.
                if (!string.Equals(actualHash, hash, StringComparison.Ordinal))
                    throw new InvalidDataException("Chunk " + hash[..12] + " failed its integrity check");

                return data;
            }
            catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
            {
                lastException = ex;
                if (attempt < MAX_RETRY_ATTEMPTS - 1)
                    await Task.Delay(GetRetryDelay(attempt, retryAfter), ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (InvalidDataException)
            {
                throw;
            }
            catch (Exception ex)
            {
                lastException = ex;
                if (attempt < MAX_RETRY_ATTEMPTS - 1)
                    await Task.Delay(GetRetryDelay(attempt, retryAfter), ct);
            }
        }

        throw new IOException($"Chunk {hash[..12]} could not be downloaded after {MAX_RETRY_ATTEMPTS} attempts: {lastException?.Message}", lastException);
    }

    // Both the delta and the HTTP date form of Retry-After are honoured. The delay
    // remains bounded to 30 seconds.
    private static TimeSpan? GetRetryAfter(RetryConditionHeaderValue? retryAfter)
    {
        // A delta of 120 seconds becomes 30, and non-positive values are ignored.
        if (retryAfter?.Delta is { } delta && delta > TimeSpan.Zero)
            return TimeSpan.FromSeconds(Math.Min(delta.TotalSeconds, 30));
        if (retryAfter?.Date is { } date && date - DateTimeOffset.UtcNow is { } untilDate && untilDate > TimeSpan.Zero)
            return TimeSpan.FromSeconds(Math.Min(untilDate.TotalSeconds, 30));
        return null;
    }

    /// <summary>
    /// A Retry-After value replaces the backoff entirely. Otherwise the wait is 2^attempt seconds
    /// capped at 12, plus 100–499 ms of jitter: attempt 0 waits about 1 s and attempt 4 about 12 s.
    /// </summary>
    private static TimeSpan GetRetryDelay(int attempt, TimeSpan? retryAfter) =>
        retryAfter ?? TimeSpan.FromMilliseconds(Math.Min(12000, 1000 * Math.Pow(2, attempt)) + Random.Shared.Next(100, 500));

    /// <summary>
    /// Exactly 64 hex digits, the length of a hex-encoded SHA-256.
    /// </summary>
    private static bool IsValidChunkHash(string hash) => hash.Length == 64 && hash.All(Uri.IsHexDigit);

    /// <summary>
    /// Divides by 1024 up to GB and prints one decimal in the current culture: 1536 gives "1.5 KB",
    /// 500 gives "500.0 B", and 2 TiB stays "2048.0 GB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB" };
        int order = 0;
        double size = bytes;
        while (size >= 1024 && order < sizes.Length - 1)
        {
            order++;
            size /= 1024;
        }
        return $"{size:F1} {sizes[order]}";
    }

    /// <summary>
    /// The result appears in API paths and is compared with manifest platforms. Operating systems
    /// other than these three throw.
    /// </summary>
    private static string GetPlatform()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return "macos";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return "windows";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return "linux";
        throw new PlatformNotSupportedException();
    }
}
