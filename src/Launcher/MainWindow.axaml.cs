/*
 * Builds the launcher's main window: a library list made from the store catalog API, with one row
 * per product version, beside a detail view for the selected row and a store view. Startup loads
 * the library first and then selects a row. Only after that does it load the account info, the
 * launcher update check and the store catalog, all at once. Selecting a row disposes the old
 * GameDetailViewModel, repoints the shared LauncherService at the new product and branch, and
 * rewires its StatusChanged event. While a download or verification runs, switching to another row
 * is refused. Closing the settings, account and activation dialogs reloads the account info, and
 * the settings and sign-in paths also rebuild the library.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using WeldaRel.Core;
using WeldaRel.Launcher.Services;
using WeldaRel.Launcher.ViewModels;
using WeldaRel.Launcher.Views;

namespace WeldaRel.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// One service instance shared by every view model and dialog opened here; it also holds the
    /// current product chosen in SwitchToProduct.
    /// </summary>
    private readonly LauncherService _launcher;
    /// <summary>
    /// Bound to GameList, so GameList.SelectedIndex indexes straight into this collection
    /// throughout the window.
    /// </summary>
    private readonly ObservableCollection<LibraryGameItem> _libraryGames = new();
    private readonly StoreViewModel _storeViewModel;
    /// <summary>
    /// Null until the first selection, then replaced and disposed on each switch of product.
    /// </summary>
    private GameDetailViewModel? _gameViewModel;
    /// <summary>
    /// Compared with each entry's Key to find the shown row after reloads and status events, and to
    /// decide whether a switch must be blocked.
    /// </summary>
    private string _currentKey = "weldarel"; // track which key is loaded
    /// <summary>
    /// Consumed by the first SwitchToProduct call, so an automatic start can be requested at most
    /// once per window.
    /// </summary>
    private bool _startupLaunchPending;

    public MainWindow() : this(false) { }

    public MainWindow(bool isStartupLaunch)
    {
        InitializeComponent();
        _launcher = new LauncherService();
        // True only when this is a startup launch and both boot settings are on; any one false
        // leaves it false.
        _startupLaunchPending = isStartupLaunch
            && _launcher.Settings.Global.AutoStartOnBoot
            && _launcher.Settings.Global.AutoLaunchVdsOnBoot;

        _storeViewModel = new StoreViewModel(_launcher.Settings);
        StoreView.DataContext = _storeViewModel;
        StoreView.GameSelected += OnStoreGameSelected;

        GameList.ItemsSource = _libraryGames;

        ActivatePcButton.IsVisible = OperatingSystem.IsWindows();

        VersionText.Text = "v" + LauncherService.CurrentVersion;

        Closed += (_, _) =>
        {
            _gameViewModel?.Dispose();
        };

        // Not awaited, so the constructor returns and the window appears with the loading panel
        // while the library loads.
        InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        // The library must be filled before a row is selected, because selection indexes into
        // _libraryGames.
        await LoadLibraryAsync();

        LoadingLibraryPanel.IsVisible = false;
        if (_libraryGames.Count > 0)
        {
            // On a boot launch, prefer the "weldarel" entry so its auto-start can fire. Otherwise,
            // or when it is absent, select the first entry.
            var selectIndex = _startupLaunchPending
                ? _libraryGames.ToList().FindIndex(game => game.ProductId == "weldarel")
                : -1;
            // With rows A, weldarel, B on a boot launch, FindIndex gives 1; without the boot flag
            // it stays -1 and row 0 is chosen.
            GameList.SelectedIndex = selectIndex >= 0 ? selectIndex : 0;
        }
        else
        {
            // An empty library opens the store instead of a detail view.
            StoreView.IsVisible = true;
            StoreButton.Classes.Set("selected", true);
        }

        // These three loads start only after the library is shown and a row is selected.
        await Task.WhenAll(
            LoadUserInfoAsync(),
            CheckLauncherUpdateAsync(),
            _storeViewModel.LoadCatalogAsync());
    }

    private async Task LoadLibraryAsync()
    {
        try
        {
            // A timeout, a failed request or bad JSON all drop into the catch below, which
            // replaces the whole list with one fallback row.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var json = await http.GetStringAsync($"{LauncherService.ApiUrl}/api/store/catalog");
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (root.TryGetProperty("games", out var games))
            {
                foreach (var g in games.EnumerateArray())
                {
                    // GetProperty throws when productId is missing, and that sends the entire load
                    // to the fallback rather than skipping the one game.
                    var productId = g.GetProperty("productId").GetString() ?? "";
                    // A missing name falls back to productId, and a missing shortName falls back
                    // to name; a JSON null becomes an empty string.
                    var name = g.TryGetProperty("name", out var n) ? n.GetString() ?? "" : productId;
                    var shortName = g.TryGetProperty("shortName", out var sn) ? sn.GetString() ?? "" : name;
                    var category = g.TryGetProperty("category", out var cat) ? cat.GetString() ?? "" : "";

                    IReadOnlyList<GameVersionChoice> versions;
                    // A failed version lookup for one product does not abort the load; that
                    // product still gets one row built from a default GameVersionChoice.
                    try
                    {
                        versions = await _launcher.GetAvailableVersionsAsync(productId);
                    }
                    catch
                    {
                        versions = new[] { new GameVersionChoice() };
                    }

                    // An empty version list is treated the same way, so every catalog product
                    // yields at least one row.
                    if (versions.Count == 0)
                        versions = new[] { new GameVersionChoice() };

                    foreach (var version in versions)
                    {
                        // Public-branch rows show the short name, or the full name when the short
                        // name is empty. Other branches show the version's own name for both
                        // labels.
                        var isPublic = version.BranchId == "public";
                        var displayName = isPublic
                            ? (shortName.Length > 0 ? shortName : name)
                            : version.Name;

                        var entry = new LibraryGameItem
                        {
                            ProductId = productId,
                            BranchId = version.BranchId,
                            DisplayName = displayName,
                            FullName = isPublic ? name : version.Name,
                            Category = category,
                            IconEmoji = GetProductEmoji(category, productId),
                            IconGeometry = ProductIcons.Get(productId),
                            IconBackground = GetProductColor(productId)
                        };

                        // Check installed status
                        var installDir = _launcher.GetGameDirectory(entry.Key);
                        // A row counts as installed when .manifest.json is present in the entry's
                        // game directory; OnGameStatusChanged later overwrites this text for the
                        // current row.
                        var isInstalled = File.Exists(Path.Combine(installDir, ".manifest.json"));
                        entry.StatusText = isInstalled ? "Ready" : "Not installed";

                        _libraryGames.Add(entry);
                    }
                }
            }
        }
        catch
        {
            // Fallback — show VDS Pro at least, in place of any rows added before the failure
            _libraryGames.Clear();
            _libraryGames.Add(new LibraryGameItem
            {
                ProductId = "weldarel",
                DisplayName = "VDS Pro",
                FullName = "Roadcraft Trainer Suite",
                Category = "simulator",
                StatusText = File.Exists(Path.Combine(_launcher.GetGameDirectory("weldarel"), ".manifest.json"))
                    ? "Installed" : "Not installed",
                IconEmoji = "🚗",
                IconGeometry = ProductIcons.Get("weldarel"),
                IconBackground = "#2563eb"
            });
        }

        // This can be true only when the catalog loaded but had no games, because the fallback
        // path always adds a row.
        EmptyLibraryText.IsVisible = _libraryGames.Count == 0;
    }

    private async Task RefreshLibraryAsync()
    {
        // The whole refresh is skipped during a download or verification, so the list is never
        // rebuilt under an active operation.
        if (_launcher.IsDownloading || (_gameViewModel?.IsVerifying ?? false))
            return;

        var previousKey = _currentKey;
        _libraryGames.Clear();
        await LoadLibraryAsync();

        if (_libraryGames.Count == 0)
            return;

        // The previous row is looked up by key; if it is gone, row 0 is selected. When the key is
        // the same, SwitchToProduct returns early and keeps the existing detail view.
        var selectIndex = _libraryGames.ToList().FindIndex(game => game.Key == previousKey);
        GameList.SelectedIndex = selectIndex >= 0 ? selectIndex : 0;
    }

    private void SwitchToProduct(LibraryGameItem entry)
    {
        var productId = entry.ProductId;
        // Reselecting the shown entry does nothing. The null check lets the first selection build
        // a view even though _currentKey already starts as "weldarel".
        if (_currentKey == entry.Key && _gameViewModel != null) return;

        // Prevent switching while downloading or verifying
        if ((_launcher.IsDownloading || (_gameViewModel?.IsVerifying ?? false)) && entry.Key != _currentKey)
        {
            // Revert selection
            var current = _libraryGames.FirstOrDefault(g => g.Key == _currentKey);
            // Only switches to a different key reach this block. Resetting SelectedIndex re-enters
            // this method with the current key and stops at the early return above.
            if (_gameViewModel != null) _gameViewModel.StatusMessage = "Finish or cancel the current operation before switching simulators.";
            if (current != null) GameList.SelectedIndex = _libraryGames.IndexOf(current);
            return;
        }

        // Clean up old VM
        if (_gameViewModel != null)
        {
            // The old view model is unsubscribed before it is disposed, so it can no longer raise
            // requests into this window.
            _gameViewModel.OpenPropertiesRequested -= OnOpenProperties;
            _gameViewModel.ViewChangelogRequested -= OnViewChangelog;
            _gameViewModel.Dispose();
        }

        // Clean up old launcher event
        _launcher.StatusChanged -= OnGameStatusChanged;

        _currentKey = entry.Key;
        // The launcher's current product is changed before the new view model is built;
        // OnOpenProperties and OnViewChangelog later read it back through CurrentProductId.
        _launcher.SetCurrentProduct(productId, entry.BranchId);
        var gameTitle = entry.FullName;

        // Create and wire new VM
        _gameViewModel = new GameDetailViewModel(_launcher, productId, gameTitle) { Category = entry.Category };
        GameDetailView.DataContext = _gameViewModel;
        _gameViewModel.OpenPropertiesRequested += OnOpenProperties;
        _gameViewModel.ViewChangelogRequested += OnViewChangelog;

        // Wire new launcher event
        _launcher.StatusChanged += OnGameStatusChanged;

        // An auto-start applies only when the first switch goes to "weldarel". The flag is cleared
        // either way, so a first selection of any other product cancels it.
        var startAfterUpdate = _startupLaunchPending && productId == "weldarel";
        _startupLaunchPending = false;
        _gameViewModel.InitializeAsync(startAfterUpdate);
    }

    private async Task LoadUserInfoAsync()
    {
        // The account text falls back in order: the online profile, then offline access with its
        // days left, then stored tokens, then a signed-out prompt.
        var profile = await _launcher.GetUserProfileAsync();
        if (profile != null)
        {
            AccountNameText.Text = profile.Email ?? "User";
            AccountStatusText.Text = GetSubscriptionDisplay(profile.Capabilities);
        }
        else if (_launcher.HasOfflineAccess)
        {
            var daysLeft = _launcher.GetOfflineDaysRemaining();
            AccountNameText.Text = _launcher.LastKnownEmail ?? "Offline mode";
            AccountStatusText.Text = $"Offline access ({daysLeft}d left)";
        }
        else if (_launcher.HasStoredTokens)
        {
            AccountNameText.Text = "Logged in";
            AccountStatusText.Text = "";
        }
        else
        {
            AccountNameText.Text = "Not logged in";
            AccountStatusText.Text = "Click to sign in";
        }
    }

    private static string GetSubscriptionDisplay(VDSCapabilities? caps)
    {
        if (caps == null) return "";
        // The subscription is looked up for targetProduct, or "weldarel" when that is null.
        var productSub = caps.productSubscriptions?.GetValueOrDefault(caps.targetProduct ?? "weldarel");
        // With no subscriptions map, or no entry for the product, the legacy canAccessProduct flag
        // decides.
        if (productSub == null)
        {
            // Fall back to legacy capabilities
            return caps.canAccessProduct ? "✓ Active" : "";
        }

        // Example: status "trial" with trialDaysLeft 3 gives "Trial (3d)", with 0 gives "Trial
        // Expired", and any unknown status gives an empty string.
        return productSub.status switch
        {
            "active" => "✓ Active",
            "trial" => productSub.trialDaysLeft > 0 ? $"Trial ({productSub.trialDaysLeft}d)" : "Trial Expired",
            "cancelled" => "Cancelled",
            _ => ""
        };
    }

    private async Task CheckLauncherUpdateAsync()
    {
        var hasUpdate = await _launcher.CheckForLauncherUpdateAsync();
        if (hasUpdate)
        {
            var versionText = "v" + _launcher.LatestLauncherVersion;
            // A mandatory update shows the blocking overlay; an optional one shows the banner,
            // which the user can dismiss.
            if (_launcher.LauncherUpdateMandatory)
            {
                MandatoryVersionText.Text = versionText;
                MandatoryUpdateOverlay.IsVisible = true;
            }
            else
            {
                UpdateBanner.IsVisible = true;
                NewVersionText.Text = versionText;
            }
        }
    }

    private void OnGameStatusChanged(LauncherState state, string version, string size, string message)
    {
        // The event may arrive off the UI thread; the handler reposts itself to the UI thread and
        // exits, so the code below always runs there.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnGameStatusChanged(state, version, size, message));
            return;
        }

        _storeViewModel.RefreshInstalledStatus();
        // Only the current row is updated; other rows keep the status text set when the library
        // was loaded.
        var entry = _libraryGames.FirstOrDefault(g => g.Key == _currentKey);
        if (entry != null)
        {
            // For example, Ready with version "1.2" shows "v1.2", and Ready with an empty version
            // shows "Ready to play".
            entry.StatusText = state switch
            {
                LauncherState.Ready => string.IsNullOrEmpty(version) ? "Ready to play" : $"v{version}",
                LauncherState.NeedsUpdate => "Update available",
                LauncherState.NeedsInstall => "Not installed",
                LauncherState.Downloading => "Downloading...",
                LauncherState.Checking => "Checking...",
                LauncherState.Offline => "Unavailable",
                LauncherState.Running => "Running",
                _ => ""
            };
        }
    }

    private void OnGameSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The bounds check ignores index -1, which OnStoreClick and clearing the list both
        // produce, so deselecting never switches products.
        if (GameList.SelectedIndex >= 0 && GameList.SelectedIndex < _libraryGames.Count)
        {
            var entry = _libraryGames[GameList.SelectedIndex];
            SwitchToProduct(entry);
            StoreButton.Classes.Set("selected", false);
            StoreView.IsVisible = false;
            GameDetailView.IsVisible = true;
        }
    }

    private void OnStoreClick(object? sender, RoutedEventArgs e)
    {
        // Deselecting fires SelectionChanged with -1, which the handler ignores, so the current
        // detail view model stays alive behind the store.
        GameList.SelectedIndex = -1;
        StoreButton.Classes.Set("selected", true);
        _storeViewModel.RefreshInstalledStatus();
        StoreView.IsVisible = true;
        GameDetailView.IsVisible = false;
    }

    private void OnStoreGameSelected(StoreGameItem game)
    {
        // Matches on ProductId only, so a product with several branch rows selects its first row.
        var existingIndex = _libraryGames
            .Select((item, index) => new { item, index })
            .FirstOrDefault(x => x.item.ProductId == game.ProductId)?.index;

        if (existingIndex.HasValue)
        {
            GameList.SelectedIndex = existingIndex.Value;
            return;
        }

        // The row exists only in memory with BranchId left unset; the next RefreshLibraryAsync
        // rebuilds the list from the catalog and drops it unless the catalog lists it.
        var item = new LibraryGameItem
        {
            ProductId = game.ProductId,
            DisplayName = game.Name,
            FullName = game.Name,
            Category = game.Category,
            StatusText = "Not installed",
            IconEmoji = GetProductEmoji(game.Category, game.ProductId),
            IconGeometry = ProductIcons.Get(game.ProductId),
            IconBackground = GetProductColor(game.ProductId)
        };

        _libraryGames.Add(item);
        // Selecting the new last row goes through OnGameSelectionChanged, which switches the
        // detail view to it.
        GameList.SelectedIndex = _libraryGames.Count - 1;
    }

    private async void OnActivatePcClick(object? sender, RoutedEventArgs e)
    {
        var window = new MachineActivationWindow(_launcher);
        await window.ShowDialog(this);
        // Activation can change the account and access state, so both are reloaded once the dialog
        // closes.
        await LoadUserInfoAsync();
        if (_gameViewModel != null)
            await _gameViewModel.RefreshAsync();
    }

    private async void OnAccountClick(object? sender, RoutedEventArgs e)
    {
        // Already signed in: open settings directly at tab index 2 instead of signing in again.
        if (_launcher.HasStoredTokens)
        {
            await OpenSettingsWindowAsync(2);
            return;
        }

        try
        {
            AccountButton.IsEnabled = false;
            AccountNameText.Text = "Signing in...";
            await _launcher.LoginAsync();
            await LoadUserInfoAsync();
            // The library is reloaded after sign-in, but RefreshLibraryAsync skips this while a
            // download or verification runs.
            await RefreshLibraryAsync();
        }
        catch
        {
            // Any login or reload failure lands here, and the finally block re-enables the button
            // in every case.
            AccountNameText.Text = "Sign-in failed — try again";
        }
        finally
        {
            AccountButton.IsEnabled = true;
        }
    }

    private async void OnSettingsClick(object? sender, RoutedEventArgs e)
    {
        await OpenSettingsWindowAsync();
    }
    private async Task OpenSettingsWindowAsync(int tabIndex = 0)
    {
        var settingsViewModel = new SettingsViewModel(_launcher);
        var window = new SettingsWindow
        {
            DataContext = settingsViewModel
        };
        // Tab 0 is the default, so only positive indexes are applied; the null-forgiving operator
        // expects a ListBox named "TabList" in SettingsWindow.
        if (tabIndex > 0) window.FindControl<ListBox>("TabList")!.SelectedIndex = tabIndex;
        await window.ShowDialog(this);
        // After the dialog closes, for any reason, the account info and library are reloaded.
        await LoadUserInfoAsync();
        await RefreshLibraryAsync();
    }

    private async void OnOpenProperties()
    {
        var gameTitle = _gameViewModel?.GameTitle;
        // The product comes from the launcher's current product, which SwitchToProduct set, not
        // from the view model.
        var propsVm = new PropertiesViewModel(_launcher, _launcher.CurrentProductId, gameTitle);
        var window = new PropertiesWindow
        {
            DataContext = propsVm
        };
        // Only a true result refreshes the detail view; false or null leaves it as it is.
        var changed = await window.ShowDialog<bool?>(this);
        if (changed == true && _gameViewModel != null)
        {
            // Refresh game detail to reflect path/versioning changes
            await _gameViewModel.RefreshAsync();
        }
    }

    private async void OnViewChangelog()
    {
        // Loads the changelog for the current product into the overlay; OnCloseChangelogClick
        // hides it again.
        var entries = await _launcher.GetChangelogAsync(_launcher.CurrentProductId, 10);
        ChangelogList.ItemsSource = entries;
        ChangelogOverlay.IsVisible = true;
    }

    private void OnCloseChangelogClick(object? sender, RoutedEventArgs e)
    {
        ChangelogOverlay.IsVisible = false;
    }

    private async void OnUpdateLauncherClick(object? sender, RoutedEventArgs e)
    {
        UpdateNowButton.IsEnabled = false;
        UpdateNowButton.Content = "Downloading...";
        UpdateProgressText.IsVisible = true;

        try
        {
            // The progress callback is posted to the UI thread because it may be called from
            // another thread. On failure the button comes back as "Retry".
            await _launcher.UpdateLauncherAsync((percent, status) =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    UpdateProgressText.Text = $"{percent}% — {status}";
                });
            });
        }
        catch (Exception ex)
        {
            UpdateProgressText.Text = "Update failed: " + ex.Message;
            UpdateNowButton.IsEnabled = true;
            UpdateNowButton.Content = "Retry";
        }
    }

    private void OnDismissUpdateClick(object? sender, RoutedEventArgs e)
    {
        UpdateBanner.IsVisible = false;
    }

    private async void OnMandatoryUpdateClick(object? sender, RoutedEventArgs e)
    {
        MandatoryUpdateButton.IsEnabled = false;
        MandatoryUpdateButton.Content = "Downloading...";
        MandatoryProgressText.IsVisible = true;

        try
        {
            // Same flow as the banner update, but driving the mandatory overlay's own button and
            // progress text.
            await _launcher.UpdateLauncherAsync((percent, status) =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    MandatoryProgressText.Text = $"{percent}% — {status}";
                });
            });
        }
        catch (Exception ex)
        {
            MandatoryProgressText.Text = "Update failed: " + ex.Message;
            MandatoryUpdateButton.IsEnabled = true;
            MandatoryUpdateButton.Content = "Retry";
        }
    }

    /// <summary>
    /// The emoji is shown only when the item has no icon geometry (see HasVectorIcon in the
    /// template).
    /// </summary>
    private static string GetProductEmoji(string category, string productId) => productId switch
    {
        "weldarel" => "🚗",
        "vds-trucks" => "🚛",
        "vds-hazard" => "⚠",
        _ => category == "simulator" ? "🎮" : "📦"
    };

    /// <summary>
    /// Background colours for the product icons; "#2563eb" for "weldarel" matches the colour the
    /// fallback row sets directly.
    /// </summary>
    private static string GetProductColor(string productId) => productId switch
    {
        "weldarel" => "#2563eb",
        "vds-trucks" => "#d97706",
        "vds-hazard" => "#dc2626",
        _ => "#6366f1"
    };
}
