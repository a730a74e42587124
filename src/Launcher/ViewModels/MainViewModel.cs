/*
 * Turns launcher service events and user actions into bindable properties for the launcher window.
 * The constructor wires status and progress events from one LauncherService and starts the startup
 * sequence: a launcher update check, a game update check, news, and then the user profile when
 * tokens are stored. OnStatusChanged holds the current LauncherState, which decides what the main
 * button says and does and what it does when clicked. Account display comes from an online profile
 * if one loads, otherwise from offline access, otherwise it is cleared. Every setter goes through
 * SetProperty, which raises PropertyChanged only when the value actually changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Media;
using Avalonia.Threading;
using WeldaRel.Core;
using WeldaRel.Launcher.Services;

namespace WeldaRel.Launcher.ViewModels;

/// <summary>
/// Maps a product id to a shared icon geometry, and returns null for any id not in the switch.
/// </summary>
public static class ProductIcons
{
    // 24x24 outline icons.
    public static StreamGeometry? Get(string productId) => productId switch
    {
        "weldarel"     => Car,
        "vds-trucks" => Truck,
        "vds-hazard" => Hazard,
        _ => null,
    };

    /// <summary>
    /// Each geometry is parsed once, when the type is first used, and the same instance is returned
    /// on every call.
    /// </summary>
    private static readonly StreamGeometry Car = StreamGeometry.Parse(
        "M2.9 12.2 4.7 7a2 2 0 0 1 1.9-1.3h8.8A2 2 0 0 1 17.3 7l1.8 5.2H21" +
        "a1 1 0 0 1 1 1V16a1 1 0 0 1-1 1h-1.4a2.9 2.9 0 0 0-5.7 0h-3.8" +
        "a2.9 2.9 0 0 0-5.7 0H3a1 1 0 0 1-1-1v-2.8a1 1 0 0 1 .9-1z");

    private static readonly StreamGeometry Truck = StreamGeometry.Parse(
        "M2 5a1 1 0 0 1 1-1h11a1 1 0 0 1 1 1v3h3.4a1 1 0 0 1 .85.48l2.5 3.6" +
        "a1 1 0 0 1 .15.52V15a1 1 0 0 1-1 1h-1.2a2.9 2.9 0 0 0-5.7 0H9.8" +
        "a2.9 2.9 0 0 0-5.7 0H3a1 1 0 0 1-1-1V5z");

    private static readonly StreamGeometry Hazard = StreamGeometry.Parse(
        "M12 2.5a1.2 1.2 0 0 1 1.04.6l9.9 17.5a1.2 1.2 0 0 1-1.04 1.8H2.1" +
        "a1.2 1.2 0 0 1-1.04-1.8L10.96 3.1A1.2 1.2 0 0 1 12 2.5z");
}

public class MainViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private readonly LauncherService _launcher;
    /// <summary>
    /// Set only by OnStatusChanged; it drives ButtonStyle and decides which branch
    /// OnPlayButtonClicked takes.
    /// </summary>
    private LauncherState _state;
    private string _statusMessage = "Checking for updates...";
    private string _buttonText = "Checking...";
    private string _version = "";
    private string _downloadSize = "";
    private int _progress;
    private string _progressText = "";
    private string _progressSpeed = "";
    private bool _isProgressVisible;
    private bool _isButtonEnabled;
    private string _selectedBranch = "public";
    private bool _isLoggedIn;
    private bool _isLoggingIn;
    private string _userEmail = "";
    private string _subscriptionDisplay = "";
    private VDSUserProfile? _userProfile;
    private bool _launcherUpdateAvailable;
    private string _latestLauncherVersion = "";
    private bool _isUpdatingLauncher;
    private bool _isVerifying;
    private bool _isPaused;
    /// <summary>
    /// Re-entrancy latch for the main button, kept apart from IsButtonEnabled so a click already in
    /// progress is rejected even if a status event re-enables the button.
    /// </summary>
    private bool _isMainActionPending;
    private ObservableCollection<ChangelogEntry> _changelog = new();
    private string _playtimeDisplay = "";

    public MainViewModel()
    {
        _launcher = new LauncherService();
        // Handlers are attached before InitializeAsync starts, so status and progress events
        // raised during the first checks reach this view model.
        _launcher.StatusChanged += OnStatusChanged;
        _launcher.ProgressChanged += OnProgressChanged;
        // Writes the field directly rather than through SelectedBranch, so startup does not call
        // SetBranch and run an extra update check.
        _selectedBranch = _launcher.Branch;

        News = new ObservableCollection<NewsItem>();

        // The task is discarded, so the constructor returns at once and the properties fill in as
        // each awaited step completes.
        _ = InitializeAsync();
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public string ButtonText
    {
        get => _buttonText;
        set => SetProperty(ref _buttonText, value);
    }

    public string Version
    {
        get => _version;
        // GameVersion is derived from _version, so its change notification is raised here, and
        // only when Version really changed.
        set { if (SetProperty(ref _version, value)) OnPropertyChanged(nameof(GameVersion)); }
    }

    public string GameVersion => !string.IsNullOrEmpty(_version) ? _version : "";

    public string DownloadSize
    {
        get => _downloadSize;
        set => SetProperty(ref _downloadSize, value);
    }

    public int Progress
    {
        get => _progress;
        set => SetProperty(ref _progress, value);
    }

    public string ProgressText
    {
        get => _progressText;
        set => SetProperty(ref _progressText, value);
    }

    public string ProgressSpeed
    {
        get => _progressSpeed;
        set => SetProperty(ref _progressSpeed, value);
    }

    public bool IsProgressVisible
    {
        get => _isProgressVisible;
        set => SetProperty(ref _isProgressVisible, value);
    }

    public bool IsButtonEnabled
    {
        get => _isButtonEnabled;
        set => SetProperty(ref _isButtonEnabled, value);
    }

    public string SelectedBranch
    {
        get => _selectedBranch;
        set
        {
            // Branch switching happens only on a real change; setting the same branch again does
            // nothing.
            if (SetProperty(ref _selectedBranch, value))
                OnBranchChanged();
        }
    }

    public string InstallPath => _launcher.GameDirectory;

    public bool IsLoggedIn
    {
        get => _isLoggedIn;
        set => SetProperty(ref _isLoggedIn, value);
    }

    public bool IsLoggingIn
    {
        get => _isLoggingIn;
        set => SetProperty(ref _isLoggingIn, value);
    }

    public string UserEmail
    {
        get => _userEmail;
        set => SetProperty(ref _userEmail, value);
    }

    public string SubscriptionDisplay
    {
        get => _subscriptionDisplay;
        set => SetProperty(ref _subscriptionDisplay, value);
    }

    public bool LauncherUpdateAvailable
    {
        get => _launcherUpdateAvailable;
        set => SetProperty(ref _launcherUpdateAvailable, value);
    }

    public string LatestLauncherVersion
    {
        get => _latestLauncherVersion;
        set => SetProperty(ref _latestLauncherVersion, value);
    }

    public bool IsUpdatingLauncher
    {
        get => _isUpdatingLauncher;
        set => SetProperty(ref _isUpdatingLauncher, value);
    }

    public string CurrentLauncherVersion => LauncherService.CurrentVersion;

    public bool IsVerifying
    {
        get => _isVerifying;
        set => SetProperty(ref _isVerifying, value);
    }

    public bool IsPaused
    {
        get => _isPaused;
        set => SetProperty(ref _isPaused, value);
    }

    public bool CanPlayOffline => _launcher.CanPlayOffline();

    public string PlaytimeDisplay
    {
        get => _playtimeDisplay;
        set => SetProperty(ref _playtimeDisplay, value);
    }

    public ObservableCollection<ChangelogEntry> Changelog
    {
        get => _changelog;
        set => SetProperty(ref _changelog, value);
    }

    public bool IsBetaUnlocked => _launcher.IsBranchUnlocked("beta");
    public string BetaButtonText => IsBetaUnlocked ? "✓ Unlocked" : "Unlock Beta";

    public ObservableCollection<NewsItem> News { get; }

    /// <summary>
    /// Computed from _state, which has no property setter, so OnStatusChanged raises the
    /// notification for it by hand.
    /// </summary>
    public string ButtonStyle => _state switch
    {
        LauncherState.Ready => "PlayButton",
        LauncherState.Running => "PlayButton",
        _ => "UpdateButton"
    };

    /// <summary>
    /// Runs in a fixed order: launcher update check, game update check, news, then the profile. The
    /// profile is loaded only when tokens are already stored; otherwise the account fields keep
    /// their empty defaults until a login.
    /// </summary>
    private async Task InitializeAsync()
    {
        // Check for launcher update first
        var hasUpdate = await _launcher.CheckForLauncherUpdateAsync();
        if (hasUpdate)
        {
            LauncherUpdateAvailable = true;
            LatestLauncherVersion = _launcher.LatestLauncherVersion;
        }

        // Check for game updates
        await _launcher.CheckForUpdatesAsync();

        // Load news
        var news = await _launcher.GetNewsAsync();
        foreach (var item in news)
            News.Add(item);

        if (_launcher.HasStoredTokens)
        {
            await LoadUserProfileAsync();
        }
    }

    /// <summary>
    /// Every status event overwrites Version, DownloadSize and StatusMessage, turning null into an
    /// empty string. A state with no case below leaves the button text and flags as they were.
    /// </summary>
    private void OnStatusChanged(LauncherState state, string? version, string? size, string message)
    {
        _state = state;
        Version = version ?? "";
        DownloadSize = size ?? "";
        StatusMessage = message ?? "";

        switch (state)
        {
            case LauncherState.Checking:
                ButtonText = "Checking...";
                IsButtonEnabled = false;
                IsProgressVisible = false;
                break;
            case LauncherState.Ready:
                ButtonText = "PLAY";
                IsButtonEnabled = true;
                IsProgressVisible = false;
                break;
            case LauncherState.NeedsUpdate:
                // An empty size shows "INSTALL"; a size X shows "UPDATE (X)". NeedsInstall below
                // uses the same rule.
                ButtonText = string.IsNullOrEmpty(size) ? "INSTALL" : $"UPDATE ({size})";
                IsButtonEnabled = true;
                IsProgressVisible = false;
                break;
            case LauncherState.NeedsInstall:
                ButtonText = string.IsNullOrEmpty(size) ? "INSTALL" : $"UPDATE ({size})";
                IsButtonEnabled = true;
                IsProgressVisible = false;
                break;
            case LauncherState.Downloading:
                ButtonText = "DOWNLOADING";
                IsButtonEnabled = false;
                IsProgressVisible = true;
                break;
            case LauncherState.Offline:
                ButtonText = "OFFLINE";
                IsButtonEnabled = false;
                IsProgressVisible = false;
                break;
            case LauncherState.Running:
                ButtonText = "RUNNING";
                IsButtonEnabled = false;
                IsProgressVisible = false;
                break;
        }

        OnPropertyChanged(nameof(ButtonStyle));
    }

    /// <summary>
    /// When called off the UI thread, it re-posts itself to the UI thread with the same arguments
    /// and returns, so the property writes below always run on the UI thread.
    /// </summary>
    private void OnProgressChanged(int percent, string? text, string? speed)
    {
        // Marshal to UI thread
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnProgressChanged(percent, text, speed));
            return;
        }

        Progress = percent;
        ProgressText = text!;
        ProgressSpeed = speed!;
    }

    /// <summary>
    /// The outcome depends on _state at click time: Ready launches, NeedsInstall or NeedsUpdate
    /// downloads, and any other state only disables the button.
    /// </summary>
    public async void OnPlayButtonClicked()
    {
        // Latch against re-entrancy: a rapid double-click would otherwise queue
        // two process launches or restart an already-running download.
        if (_isMainActionPending) return;
        _isMainActionPending = true;
        // The finally block clears only the latch, so the button stays disabled until a later
        // status event (for example Ready or NeedsUpdate in OnStatusChanged) turns it back on.
        IsButtonEnabled = false;
        try
        {
            switch (_state)
            {
                case LauncherState.Ready:
                    // Launch game. If it fails, surface why so the button
                    // doesn't just dead-end.
                    var launched = _launcher.LaunchGame();
                    if (!launched && _launcher.LastLaunchError != null)
                        StatusMessage = _launcher.LastLaunchError;
                    break;

                case LauncherState.NeedsInstall:
                case LauncherState.NeedsUpdate:
                    // Start download
                    await _launcher.StartDownloadAsync();
                    break;
            }
        }
        finally
        {
            _isMainActionPending = false;
        }
    }

    public void OnNewsClicked(NewsItem item)
    {
        if (!string.IsNullOrEmpty(item.Url))
            _launcher.OpenUrl(item.Url);
    }

    /// <summary>
    /// The update check is not awaited; its results come back through status events.
    /// </summary>
    private void OnBranchChanged()
    {
        _launcher.SetBranch(_selectedBranch);
        _ = _launcher.CheckForUpdatesAsync();
    }

    /// <summary>
    /// The progress bar is hidden here only on failure. After a successful update it stays visible
    /// with the last reported text.
    /// </summary>
    public async void OnUpdateLauncherClicked()
    {
        if (IsUpdatingLauncher) return;

        IsUpdatingLauncher = true;
        IsProgressVisible = true;

        try
        {
            // The callback writes the same Progress and ProgressText properties that download
            // progress uses, and clears the speed, since this callback reports none.
            await _launcher.UpdateLauncherAsync((percent, text) =>
            {
                Progress = percent;
                ProgressText = text;
                ProgressSpeed = "";
            });
        }
        catch (Exception ex)
        {
            StatusMessage = $"Update failed: {ex.Message}";
            IsProgressVisible = false;
        }
        finally
        {
            IsUpdatingLauncher = false;
        }
    }

    public async void OnLoginClicked()
    {
        // Same re-entrancy latch as OnPlayButtonClicked: without it a rapid
        // double-click starts two login flows.
        if (IsLoggingIn) return;
        IsLoggingIn = true;
        try
        {
            // If LoginAsync returns false, nothing changes: the profile is not loaded and no
            // message is set.
            if (await _launcher.LoginAsync())
            {
                await LoadUserProfileAsync();
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Login failed: {ex.Message}";
        }
        finally
        {
            IsLoggingIn = false;
        }
    }

    public void OnLogoutClicked()
    {
        _launcher.Logout();
        ClearUserState();
    }

    /// <summary>
    /// A null profile and a thrown exception are handled the same way: both fall back to
    /// LoadOfflineUserState, which in turn clears the user if there is no offline access.
    /// </summary>
    private async Task LoadUserProfileAsync()
    {
        try
        {
            var profile = await _launcher.GetUserProfileAsync();
            if (profile != null)
            {
                _userProfile = profile;
                IsLoggedIn = true;
                UserEmail = profile.Email ?? "User";
                UpdateSubscriptionDisplay(profile);
            }
            else
            {
                LoadOfflineUserState();
            }
        }
        catch
        {
            LoadOfflineUserState();
        }
    }

    private void UpdateSubscriptionDisplay(VDSUserProfile profile)
    {
        var caps = profile.Capabilities;
        // A missing capabilities object, subscription map or entry yields null, and the target
        // product falls back to "weldarel".
        ProductSubscription? sub = caps?.productSubscriptions?.GetValueOrDefault(profile.Capabilities?.targetProduct ?? "weldarel");
        var status = sub?.status ?? "trial";
        var daysLeft = sub?.trialDaysLeft ?? 0;

        // "active" gives "Pro Member" whatever the day count. "trial" with 3 days left gives
        // "Trial (3d left)". Any other status, or a trial with 0 or fewer days, gives "Trial
        // Expired".
        SubscriptionDisplay = status == "active" ? "Pro Member" :
                              status == "trial" && daysLeft > 0 ? $"Trial ({daysLeft}d left)" :
                              "Trial Expired";

        // Update playtime display
        var playtime = profile.PlaytimeSeconds;
        if (playtime > 0)
        {
            // For integer seconds, 7385 gives 2 hours and 185 % 60... that is, (7385 % 3600) / 60
            // = 3 minutes, shown as "2h 3m played". Any value from 1 to 59 seconds shows "0m
            // played".
            var hours = playtime / 3600;
            var minutes = (playtime % 3600) / 60;
            PlaytimeDisplay = hours > 0 ? $"{hours}h {minutes}m played" : $"{minutes}m played";
        }
        else
        {
            PlaytimeDisplay = "";
        }
    }

    private void ClearUserState()
    {
        IsLoggedIn = false;
        UserEmail = "";
        SubscriptionDisplay = "";
        PlaytimeDisplay = "";
        _userProfile = null;
    }

    /// <summary>
    /// Marks the user as logged in from data the service keeps without a profile. _userProfile is
    /// cleared because there is no fresh online profile behind this state.
    /// </summary>
    private void LoadOfflineUserState()
    {
        if (!_launcher.HasOfflineAccess)
        {
            ClearUserState();
            return;
        }

        IsLoggedIn = true;
        UserEmail = _launcher.LastKnownEmail ?? "Offline mode";
        var daysLeft = _launcher.GetOfflineDaysRemaining();
        SubscriptionDisplay = $"Offline access ({daysLeft}d left)";
        PlaytimeDisplay = "";
        _userProfile = null;
    }

    public async void OnVerifyClicked()
    {
        // Verification is refused while a download runs and while a verification is already in
        // progress.
        if (IsVerifying || _launcher.IsDownloading) return;

        IsVerifying = true;
        IsProgressVisible = true;

        try
        {
            // The third element of the result is discarded. Only the success flag and the failed
            // count are shown.
            var (success, failed, _) = await _launcher.VerifyGameFilesAsync((percent, text) =>
            {
                Progress = percent;
                ProgressText = text;
                ProgressSpeed = "";
            });

            if (success)
            {
                StatusMessage = "All files verified successfully";
            }
            else
            {
                StatusMessage = $"{failed} files need repair";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Verification failed: {ex.Message}";
        }
        finally
        {
            IsVerifying = false;
            // The progress bar is hidden whatever the outcome, unlike the launcher update path.
            IsProgressVisible = false;
        }
    }

    public async void OnRepairClicked()
    {
        // Repair reports nothing here; any result has to come back through the service's status
        // and progress events.
        if (_launcher.IsDownloading) return;

        await _launcher.RepairGameFilesAsync();
    }

    public void OnPauseClicked()
    {
        // Only allow pause if downloading and not already paused
        if (_launcher.IsDownloading && !_launcher.IsPaused)
        {
            _launcher.PauseDownload();
            IsPaused = true;
            // Both this text and the "DOWNLOADING" text set on resume are replaced by the next
            // OnStatusChanged call for any state it handles.
            ButtonText = "RESUME";
        }
    }

    public void OnResumeClicked()
    {
        // Only resume if actually paused
        if (_launcher.IsPaused)
        {
            _launcher.ResumeDownload();
            IsPaused = false;
            ButtonText = "DOWNLOADING";  // Reset button text
        }
    }

    public void OnPlayOfflineClicked()
    {
        // Short-circuiting means LaunchGame is called only when offline play is possible;
        // otherwise the click does nothing.
        if (_launcher.CanPlayOffline() && !_launcher.LaunchGame())
        {
            if (_launcher.LastLaunchError != null)
                StatusMessage = _launcher.LastLaunchError;
        }
    }

    public async Task LoadChangelogAsync()
    {
        var entries = await _launcher.GetChangelogAsync(limit: 5);
        // The existing collection is cleared and refilled rather than replaced, so bindings keep
        // the same instance. Because this runs after the await, the old entries stay visible until
        // the new ones arrive.
        Changelog.Clear();
        foreach (var entry in entries)
            Changelog.Add(entry);
    }

    public void SetInstallLocation(string path)
    {
        _launcher.SetInstallLocation(path);
        // InstallPath is read straight from the service, so the view learns of the change only
        // through this manual notification.
        OnPropertyChanged(nameof(InstallPath));
    }

    public async Task<bool> UnlockBranchAsync(string branchId, string password)
    {
        var success = await _launcher.UnlockBranchAsync(branchId, password);
        if (success)
        {
            // These notifications are raised after any successful unlock, whatever branchId was
            // passed, because both properties always query "beta".
            OnPropertyChanged(nameof(IsBetaUnlocked));
            OnPropertyChanged(nameof(BetaButtonText));
        }
        return success;
    }

    /// <summary>
    /// Returns true only when the value changed, which lets setters chain extra work (GameVersion
    /// notification, branch switch). CallerMemberName fills in the calling property's name.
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
