/*
 * Drives the detail page for one product. It asks LauncherService for update state, copies each
 * reported state into bindable properties, and turns button presses into launch, download, resume
 * or retry calls. Launcher events may arrive on any thread, so both handlers re-post themselves to
 * the Avalonia UI thread before touching fields. InitializeAsync refreshes status first, then
 * loads news, playtime and content packs in parallel. Two flags, one for a pending main action and
 * one for file verification, keep those operations from overlapping and disable the main button
 * while either is set. Dispose sets a flag that every async continuation and event handler checks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using WeldaRel.Launcher.Services;

namespace WeldaRel.Launcher.ViewModels;

/// <summary>
/// None of the computed properties notifies on its own, so any code that changes _state, _version,
/// _isVerifying or _isMainActionPending must also raise the names that read it.
/// </summary>
public class GameDetailViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Static readonly, so it is read once when the type is first used; later changes to
    /// LauncherService.ApiUrl are not seen by content-pack requests.
    /// </summary>
    private static readonly string API_URL = LauncherService.ApiUrl;

    private readonly LauncherService _launcher;
    private readonly HttpClient _http;
    private readonly string _productId;
    /// <summary>
    /// Fixed at construction; CanLaunchVr reads it, so the VR actions are never enabled when this
    /// is false.
    /// </summary>
    private readonly bool _isWindows;
    private LauncherState _state;
    private int _progress;
    private bool _isProgressVisible;
    private bool _isButtonEnabled;
    private bool _disposed;
    /// <summary>
    /// True during OnVerifyFiles; it blocks main actions and file management so verification never
    /// overlaps a launch or download.
    /// </summary>
    private bool _isVerifying;
    /// <summary>
    /// True while RunMainActionAsync runs; it blocks re-entry from the main, VR and update commands
    /// and keeps the main button disabled.
    /// </summary>
    private bool _isMainActionPending;

    private string _gameTitle;
    public string GameTitle => _gameTitle;
    public string Category { get; init; } = "";

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? OpenPropertiesRequested;
    public event Action? ViewChangelogRequested;

    // ── Icon & branding ──

    public Avalonia.Media.StreamGeometry? ProductIcon => ProductIcons.Get(_productId);

    /// <summary>
    /// Any product id not listed falls back to the default colour.
    /// </summary>
    public string ProductColor => _productId switch
    {
        "vds-trucks" => "#d97706",
        "vds-hazard" => "#dc2626",
        _ => "#4f8ef7",
    };

    // ── State ──

    public string StateLabel => _state switch
    {
        LauncherState.Checking => "Checking for updates",
        LauncherState.Ready => "Ready to play",
        LauncherState.NeedsInstall => "Not installed",
        LauncherState.NeedsUpdate => _launcher.PinnedVersion is null ? "Update available" : "Version change ready",
        LauncherState.Downloading => "Downloading",
        LauncherState.Running => "Simulator running",
        LauncherState.Offline => "Currently unavailable",
        LauncherState.Paused => "Download paused",
        _ => "Checking for updates",
    };

    /// <summary>
    /// Recomputed on every read; the view only learns of a change when OnStatusChanged or
    /// OnVerifyFiles raises this name.
    /// </summary>
    public bool CanManageFiles => !_isVerifying && _state is not LauncherState.Running
        and not LauncherState.Downloading and not LauncherState.Paused;

    /// <summary>
    /// Checks the disk on every read; the manifest file marks an installed copy, the same test
    /// IsInstalled uses.
    /// </summary>
    public bool CanVerifyFiles => CanManageFiles
        && File.Exists(Path.Combine(_launcher.GameDirectory, ".manifest.json"));

    public bool IsVerifying => _isVerifying;

    private string _statusMessage = "";
    private string _buttonText = "Checking...";
    private string _version = "";
    private string _downloadSize = "";
    private string _progressText = "";
    private string _progressSpeed = "";

    public ICommand CancelDownloadCommand { get; }
    public bool HasVersion => !string.IsNullOrEmpty(_version);
    public bool HasDownloadSize => !string.IsNullOrEmpty(_downloadSize);
    
    public string VersionDisplay => !string.IsNullOrEmpty(_version) ? "v" + _version : "";
    public string InstallSizeDisplay => !string.IsNullOrEmpty(_downloadSize) ? _downloadSize : "";
    
    private string _playtimeDisplay = "0 hours";
    private string _lastPlayedDisplay = "—";

    /// <summary>
    /// The default "0 hours" text counts as no playtime, so this stays false until
    /// LoadUserDataAsync sets a different value.
    /// </summary>
    public bool HasPlaytime => !string.IsNullOrEmpty(_playtimeDisplay) && _playtimeDisplay != "0 hours";

    public string BuildNumberDisplay
    {
        get
        {
            if (!string.IsNullOrEmpty(_version))
            {
                // Pulls the build tag out of the version string, e.g. "1.4.2 (cs:8812)" gives
                // "cs:8812"; a version without the tag shows a dash.
                var match = Regex.Match(_version, @"\(cs:(\d+)\)");
                if (match.Success) return "cs:" + match.Groups[1].Value;
            }
            return "—";
        }
    }

    public string CurrentBranch => _launcher.BranchDisplayName;

    public bool IsInstalled => File.Exists(Path.Combine(_launcher.GameDirectory, ".manifest.json"));

    public bool HasStatusMessage => !string.IsNullOrEmpty(_statusMessage);
    public bool HasNews => News.Count > 0;
    /// <summary>
    /// SetProperty returns true only on a real change, so HasStatusMessage is re-raised only then.
    /// </summary>
    public string StatusMessage { get => _statusMessage; set { if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatusMessage)); } }
    public string ButtonText { get => _buttonText; set => SetProperty(ref _buttonText, value); }
    public int Progress { get => _progress; set => SetProperty(ref _progress, value); }
    public string ProgressText { get => _progressText; set => SetProperty(ref _progressText, value); }
    public string ProgressSpeed { get => _progressSpeed; set => SetProperty(ref _progressSpeed, value); }
    public bool IsProgressVisible { get => _isProgressVisible; set => SetProperty(ref _isProgressVisible, value); }
    public bool IsButtonEnabled { get => _isButtonEnabled; set => SetProperty(ref _isButtonEnabled, value); }
    public string PlaytimeDisplay { get => _playtimeDisplay; set { if (SetProperty(ref _playtimeDisplay, value)) OnPropertyChanged(nameof(HasPlaytime)); } }
    public string LastPlayedDisplay { get => _lastPlayedDisplay; set => SetProperty(ref _lastPlayedDisplay, value); }

    public ObservableCollection<NewsItem> News { get; }
    public ObservableCollection<ContentPackViewModel> ContentPacks { get; }
    public bool HasContentPacks => ContentPacks.Count > 0;

    public ICommand MainButtonCommand { get; }
    public ICommand PlayInVrCommand { get; }
    public ICommand PlayInVrWithEyeTrackingCommand { get; }
    public ICommand UpdateGameCommand { get; }

    /// <summary>
    /// An update exists but the launcher still allows playing the installed version; the main
    /// button then shows Play and the separate update command becomes usable.
    /// </summary>
    public bool IsUpdateAvailable => _state == LauncherState.NeedsUpdate && _launcher.CanPlayWithoutUpdating;

    /// <summary>
    /// VR launch needs Windows, the one hard-coded product id, and a playable game: Ready, or an
    /// update pending that does not block play.
    /// </summary>
    public bool CanLaunchVr => _isWindows && _productId == "weldarel" &&
        (_state == LauncherState.Ready || IsUpdateAvailable);

    public bool CanUpdateGame =>
        IsUpdateAvailable && !_isMainActionPending && !_isVerifying;

    public ICommand OpenPropertiesCommand { get; }
    public ICommand BrowseFilesCommand { get; }
    public ICommand ViewChangelogCommand { get; }
    public ICommand VerifyFilesCommand { get; }

    /// <summary>
    /// A null isWindows means the current OS is detected; an empty title falls back to the product
    /// id. Launcher handlers are attached here and detached only in Dispose.
    /// </summary>
    public GameDetailViewModel(LauncherService launcher, string productId, string gameTitle = "", bool? isWindows = null)
    {
        _launcher = launcher;
        _productId = productId;
        _isWindows = isWindows ?? OperatingSystem.IsWindows();
        _gameTitle = string.IsNullOrEmpty(gameTitle) ? productId : gameTitle;
        // The 15-second limit applies only to the content-pack request made through this client.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _launcher.StatusChanged += OnStatusChanged;
        _launcher.ProgressChanged += OnProgressChanged;

        News = new ObservableCollection<NewsItem>();
        ContentPacks = new ObservableCollection<ContentPackViewModel>();
        CancelDownloadCommand = new RelayCommand(() =>
        {
            _launcher.CancelDownload();
        });

        MainButtonCommand = new RelayCommand(OnMainButtonClicked);
        PlayInVrCommand = new RelayCommand(() => OnPlayWithArgsClicked(LauncherService.VrLaunchArg));
        PlayInVrWithEyeTrackingCommand = new RelayCommand(() => OnPlayWithArgsClicked(LauncherService.VrEyeTrackingLaunchArgs));
        UpdateGameCommand = new RelayCommand(OnUpdateGameClicked);
        OpenPropertiesCommand = new RelayCommand(() => OpenPropertiesRequested?.Invoke());
        BrowseFilesCommand = new RelayCommand(OnBrowseFiles);
        ViewChangelogCommand = new RelayCommand(() => ViewChangelogRequested?.Invoke());
        // The task is awaited inside an async lambda because RelayCommand only takes a plain
        // Action.
        VerifyFilesCommand = new RelayCommand(async () => await OnVerifyFiles());
    }

    /// <summary>
    /// Refresh finishes first so state and button text are set before the slower loads; the three
    /// loads then run together, and each checks disposal itself.
    /// </summary>
    public async Task InitializeAsync(bool launchOnStartup = false)
    {
        await RefreshAsync(launchOnStartup);
        if (_disposed) return;
        await Task.WhenAll(
            LoadNewsAsync(),
            LoadUserDataAsync(),
            LoadContentPacksAsync());
    }

    /// <summary>
    /// Auto-launch needs all of these: a startup launch request, the hard-coded product id, that
    /// product being the launcher's current one, and both global auto-start settings.
    /// </summary>
    public async Task RefreshAsync(bool launchOnStartup = false)
    {
        await _launcher.CheckForUpdatesAsync();
        if (_disposed) return;
        UpdateButtonState();
        OnPropertyChanged(nameof(CurrentBranch));

        if (launchOnStartup
            && _productId == "weldarel"
            && _launcher.CurrentProductId == _productId
            && _launcher.Settings.Global.AutoStartOnBoot
            && _launcher.Settings.Global.AutoLaunchVdsOnBoot)
        {
            // Because of short-circuiting, LaunchGame runs only when the game is playable, and
            // only a false result from it enters this branch.
            if ((_state == LauncherState.Ready || IsUpdateAvailable)
                && !_launcher.LaunchGame())
            {
                StatusMessage = _launcher.LastLaunchError
                    ?? "VDS Pro could not launch automatically. Use Properties to verify or repair its files.";
                // Returning here keeps the launch error from being replaced by the waiting message
                // below.
                return;
            }

            // An update that blocks play cannot be installed automatically here, so the user is
            // told to install it from the library.
            if (_state == LauncherState.NeedsUpdate && !IsUpdateAvailable)
            {
                StatusMessage = "Automatic launch is waiting for installation to finish. Install the selected version from the library.";
            }
        }
    }

    // ── News ──

    private async Task LoadNewsAsync()
    {
        var items = await _launcher.GetNewsAsync();
        if (_disposed) return;
        // Clearing first means a repeated call replaces the list instead of appending duplicates;
        // only the first four items are kept.
        News.Clear();
        foreach (var item in items.Take(4))
            News.Add(item);
        OnPropertyChanged(nameof(HasNews));
    }

    // ── Account ──

    private async Task LoadUserDataAsync()
    {
        var profile = await _launcher.GetUserProfileAsync();
        if (!_disposed && profile is not null)
        {
            // Example: 1800 seconds gives 0.5 hours, so the minutes branch shows "30 minutes";
            // 5400 seconds gives 1.5, shown as "1.5 hours" with one decimal.
            var hours = profile.PlaytimeSeconds / 3600.0;
            PlaytimeDisplay = hours < 1
                ? $"{profile.PlaytimeSeconds / 60} minutes"
                : $"{hours:F1} hours";
        }
    }

    // ── Content Packs ──

    private async Task LoadContentPacksAsync()
    {
        try
        {
            var json = await _http.GetStringAsync($"{API_URL}/api/store/product/{_productId}");
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // Cleared before parsing, so a failure part-way leaves only the packs added so far.
            // Any exception, such as a timeout or an unexpected JSON type, is swallowed and
            // HasContentPacks is not re-raised.
            ContentPacks.Clear();
            if (root.TryGetProperty("contentPacks", out var packs))
            {
                foreach (var pack in packs.EnumerateArray())
                {
                    // Missing fields default to empty strings, false or zero; "included" and
                    // "price" must be a JSON boolean and a number, or GetBoolean or GetDouble
                    // throws.
                    ContentPacks.Add(new ContentPackViewModel
                    {
                        PackId = pack.TryGetProperty("packId", out var id) ? id.GetString() ?? "" : "",
                        Name = pack.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                        Description = pack.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "",
                        Size = pack.TryGetProperty("size", out var s) ? s.GetString() ?? "" : "",
                        IsIncluded = pack.TryGetProperty("included", out var i) && i.GetBoolean(),
                        Price = pack.TryGetProperty("price", out var p) ? p.GetDouble() : 0,
                    });
                }
            }
            OnPropertyChanged(nameof(HasContentPacks));
        }
        catch (Exception)
        {
        }
    }

    // ── Event handlers ──

    private void OnStatusChanged(LauncherState state, string version, string size, string message)
    {
        // Checked both before marshalling and again when the posted call runs, so a call queued
        // before Dispose does nothing afterwards.
        if (_disposed) return;
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Re-posts the same call to the UI thread; on the second pass CheckAccess is true and
            // the update is applied.
            Dispatcher.UIThread.Post(() => OnStatusChanged(state, version, size, message));
            return;
        }
        _state = state;
        // Null arguments become empty strings so the Has* checks and display properties treat them
        // as absent.
        _version = version ?? "";
        _downloadSize = size ?? "";
        StatusMessage = message ?? "";
        // Every computed property that reads _state, _version or _downloadSize is raised by name,
        // since none of them notifies itself.
        OnPropertyChanged(nameof(StateLabel));
        OnPropertyChanged(nameof(CanManageFiles));
        OnPropertyChanged(nameof(CanVerifyFiles));
        OnPropertyChanged(nameof(HasVersion));
        OnPropertyChanged(nameof(HasDownloadSize));
        OnPropertyChanged(nameof(VersionDisplay));
        OnPropertyChanged(nameof(BuildNumberDisplay));
        OnPropertyChanged(nameof(InstallSizeDisplay));
        OnPropertyChanged(nameof(IsInstalled));
        OnPropertyChanged(nameof(HasStatusMessage));
        UpdateButtonState();
    }

    private void OnProgressChanged(int percent, string text, string speed)
    {
        if (_disposed) return;
        // Same marshalling as OnStatusChanged; progress setters raise their own change events
        // through SetProperty.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnProgressChanged(percent, text, speed));
            return;
        }
        Progress = percent;
        ProgressText = text;
        ProgressSpeed = speed;
    }

    /// <summary>
    /// Called after any change to _state, _isMainActionPending or _isVerifying. The action flags
    /// are raised first, then text, enablement and progress-bar visibility are derived from the
    /// state.
    /// </summary>
    private void UpdateButtonState()
    {
        OnPropertyChanged(nameof(IsUpdateAvailable));
        OnPropertyChanged(nameof(CanLaunchVr));
        OnPropertyChanged(nameof(CanUpdateGame));

        (string text, bool enabled, bool showProgress) = _state switch
        {
            LauncherState.Checking => ("Checking...", false, false),
            LauncherState.Ready => ("Play", true, false),
            LauncherState.NeedsUpdate => (
                IsUpdateAvailable
                    ? "Play"
                    : _launcher.PinnedVersion is null ? "Update" : "Install selected version",
                true, false),
            LauncherState.NeedsInstall => ("Install", true, false),
            LauncherState.Downloading => ("Downloading…", false, true),
            LauncherState.Offline => ("Retry connection", true, false),
            LauncherState.Paused => ("RESUME", true, true),
            LauncherState.Running => ("Running", false, false),
            _ => ("...", false, false),
        };
        ButtonText = text;
        IsButtonEnabled = enabled;
        IsProgressVisible = showProgress;
        // Applied last, so a pending action or a verification disables the button whatever the
        // state says.
        if (_isMainActionPending || _isVerifying)
            IsButtonEnabled = false;
    }

    // ── Actions ──

    private async void OnMainButtonClicked()
    {
        await RunMainActionAsync(updateRequested: false);
    }

    /// <summary>
    /// The commands have no CanExecute, so CanLaunchVr is checked again here and clicks outside
    /// those conditions are ignored.
    /// </summary>
    private async void  OnPlayWithArgsClicked(string launchArgs)
    {
        if (CanLaunchVr)
        {
            await RunMainActionAsync(updateRequested: false, launchArgs);
        }
    }

    /// <summary>
    /// updateRequested is true, so NeedsUpdate downloads instead of launching the still-playable
    /// version.
    /// </summary>
    private async void OnUpdateGameClicked()
    {
        if (CanUpdateGame)
        {
            await RunMainActionAsync(updateRequested: true);
        }
    }

    /// <summary>
    /// One action runs at a time: the flag is set and the button disabled before any await, and
    /// both are undone in finally even on failure. The state read at entry picks the action; for
    /// example NeedsUpdate with a playable old version launches when updateRequested is false but
    /// downloads when it is true.
    /// </summary>
    private async Task RunMainActionAsync(bool updateRequested, string? launchArgs = null)
    {
        if (_isMainActionPending || _isVerifying || _disposed) return;
        _isMainActionPending = true;
        UpdateButtonState();
        try
        {
            switch (_state)
            {
                case LauncherState.Ready:
                // This guarded case must come before the plain NeedsUpdate case below, which would
                // otherwise catch every NeedsUpdate.
                case LauncherState.NeedsUpdate when IsUpdateAvailable && !updateRequested:
                    if (!_launcher.LaunchGame(launchArgs))
                        StatusMessage = _launcher.LastLaunchError
                            ?? "Could not launch the simulator. Use Properties to verify or repair its files.";
                    break;
                case LauncherState.NeedsInstall:
                case LauncherState.NeedsUpdate:
                    // A non-null launchArgs comes from a VR command, which only ever launches; the
                    // download, resume and retry cases break early for it.
                    if (launchArgs is not null) break;
                    await _launcher.StartDownloadAsync();
                    break;
                case LauncherState.Paused:
                    if (launchArgs is not null) break;
                    _launcher.ResumeDownload();
                    break;
                case LauncherState.Offline:
                    // Retrying re-checks for updates; the resulting state reaches this view
                    // through OnStatusChanged.
                    if (launchArgs is null) await _launcher.CheckForUpdatesAsync();
                    break;
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not complete the action: {ex.Message}";
        }
        finally
        {
            _isMainActionPending = false;
            UpdateButtonState();
        }
    }

    /// <summary>
    /// Opens the install folder in the platform file browser on macOS or Windows; on other systems,
    /// or when the folder does not exist, nothing happens. Start failures are ignored.
    /// </summary>
    private void OnBrowseFiles()
    {
        var dir = _launcher.GameDirectory;
        if (!Directory.Exists(dir)) return;
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                Process.Start(new ProcessStartInfo { FileName = "open", Arguments = $"\"{dir}\"", UseShellExecute = false });
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = $"\"{dir}\"", UseShellExecute = true });
        }
        catch (Exception)
        {}
    }

    /// <summary>
    /// Sets the verifying flag and disables file actions and the main button first, then reports
    /// progress in the status line, and always clears the flag in finally.
    /// </summary>
    private async Task OnVerifyFiles()
    {
        if (!CanVerifyFiles) return;
        _isVerifying = true;
        OnPropertyChanged(nameof(IsVerifying));
        OnPropertyChanged(nameof(CanManageFiles));
        OnPropertyChanged(nameof(CanVerifyFiles));
        UpdateButtonState();
        StatusMessage = "Verifying simulator files…";

        try
        {
            // Progress<T> runs its callback through the synchronization context captured here, so
            // a report can arrive after the final message; the _isVerifying check drops it once
            // finally has cleared the flag.
            var progress = new Progress<string>(message =>
            {
                if (!_disposed && _isVerifying)
                    StatusMessage = message;
            });
            // Only the success flag and the count of bad files are used; the first callback
            // argument is ignored.
            var (ok, bad, _) = await _launcher.VerifyGameFilesAsync(
                (_, message) => ((IProgress<string>)progress).Report(message));
            StatusMessage = ok
                ? "All files verified successfully."
                : $"{bad} files need repair. Open Properties → Local files to repair them.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Verification failed: {ex.Message}";
        }
        finally
        {
            _isVerifying = false;
            OnPropertyChanged(nameof(IsVerifying));
            OnPropertyChanged(nameof(CanManageFiles));
            OnPropertyChanged(nameof(CanVerifyFiles));
            UpdateButtonState();
        }
    }

    /// <summary>
    /// The flag stops pending async continuations and queued event handlers from touching state;
    /// unhooking the events lets the launcher stop calling into this view model.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _launcher.StatusChanged -= OnStatusChanged;
        _launcher.ProgressChanged -= OnProgressChanged;
        _http.Dispose();
    }

    /// <summary>
    /// Returns true only when the value really changed, so callers can raise dependent properties
    /// just then; the property name comes from the calling setter.
    /// </summary>
    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>
/// Holds one pack parsed from the store response. Only IsInstalled raises PropertyChanged; the
/// other properties notify nothing when changed.
/// </summary>
public class ContentPackViewModel : INotifyPropertyChanged
{
    public string PackId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Size { get; set; } = "";
    public bool IsIncluded { get; set; }
    public double Price { get; set; }
    
    public bool IsPaid => Price > 0;
    /// <summary>
    /// Example: a Price of 4.99 shows "$4.99"; a Price of 0 shows "Included".
    /// </summary>
    public string PriceDisplay => IsPaid ? $"${Price:F2}" : "Included";
    /// <summary>
    /// IsIncluded wins over price; an unincluded pack with Price 0 shows "Free".
    /// </summary>
    public string StatusDisplay => IsIncluded ? "✓ Included" : (IsPaid ? PriceDisplay : "Free");
    public string StatusColor => IsIncluded ? "#22c55e" : "#94a3b8";

    private bool _isInstalled;
    public bool IsInstalled
    {
        get => _isInstalled;
        set
        {
            if (_isInstalled != value)
            {
                _isInstalled = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsInstalled)));
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
