/*
 * Loads the store catalog from the launcher API and turns each game object in the JSON into a
 * StoreGameItem for binding. Install state comes from whether a .manifest.json file exists in the
 * product's install folder from SettingsManager. LoadCatalogAsync fills both observable
 * collections, and RefreshInstalledStatus re-checks install state on items already loaded. Derived
 * flags (IsEmpty, HasError, HasFeatured) are raised by hand from the setters they depend on, so
 * each state change must go through those setters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Media;
using System.Windows.Input;
using WeldaRel.Launcher.Services;

namespace WeldaRel.Launcher.ViewModels;

public class StoreViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Read once, when the type is first used, so later changes to LauncherService.ApiUrl are not
    /// picked up.
    /// </summary>
    private static readonly string API_URL = LauncherService.ApiUrl;
    private readonly HttpClient _http;
    private readonly SettingsManager _settings;

    /// <summary>
    /// When a dependency is omitted, the view model makes its own: an HttpClient with a 15 second
    /// timeout, or a new SettingsManager. The two collections are created once and never replaced,
    /// so bindings to them stay attached.
    /// </summary>
    public StoreViewModel(SettingsManager? settings = null, HttpClient? http = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _settings = settings ?? new SettingsManager();
        FeaturedGames = new ObservableCollection<StoreGameItem>();
        AllGames = new ObservableCollection<StoreGameItem>();
    }

    public ObservableCollection<StoreGameItem> FeaturedGames { get; }
    public ObservableCollection<StoreGameItem> AllGames { get; }

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        // IsEmpty depends on IsLoading, so it is re-raised, but only when the value really
        // changes.
        set { if (SetProperty(ref _isLoading, value)) OnPropertyChanged(nameof(IsEmpty)); }
    }

    /// <summary>
    /// Adding to or clearing FeaturedGames does not raise this; LoadCatalogAsync raises it after
    /// refilling.
    /// </summary>
    public bool HasFeatured => FeaturedGames.Count > 0;
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    private string _errorMessage = "";
    public string ErrorMessage
    {
        get => _errorMessage;
        private set { if (SetProperty(ref _errorMessage, value)) { OnPropertyChanged(nameof(HasError)); OnPropertyChanged(nameof(IsEmpty)); } }
    }

    /// <summary>
    /// After a failed load, IsLoading is false and HasError is true, so this is false and the empty
    /// state never shows beside the error.
    /// </summary>
    public bool IsEmpty => !IsLoading && !HasError && AllGames.Count == 0;

    /// <summary>
    /// Re-evaluates every item's installed state against the on-disk manifest.
    /// </summary>
    public void RefreshInstalledStatus()
    {
        foreach (var item in AllGames)
        {
            // The IsInstalled setter notifies only when the value flips, so calling this
            // repeatedly is cheap for the UI.
            var installDir = _settings.GetGameInstallDir(item.ProductId);
            item.IsInstalled = File.Exists(Path.Combine(installDir, ".manifest.json"));
        }
    }

    public async Task LoadCatalogAsync()
    {
        // A call made while a load is running returns at once; it does not wait for that load to
        // finish.
        if (IsLoading) return;

        IsLoading = true;
        ErrorMessage = "";

        // Results go into local lists first, so a failure part-way through leaves the previous
        // catalog on screen.
        var featured = new List<StoreGameItem>();
        var games = new List<StoreGameItem>();

        try
        {
            var response = await _http.GetStringAsync($"{API_URL}/api/store/catalog");
            using var doc = JsonDocument.Parse(response);
            var root = doc.RootElement;

            // Null entries in "featured" become "", which only matches a game whose productId is
            // also missing or null.
            var featuredIds = new HashSet<string>();
            if (root.TryGetProperty("featured", out var featuredArr))
                foreach (var f in featuredArr.EnumerateArray())
                    featuredIds.Add(f.GetString() ?? "");

            if (root.TryGetProperty("games", out var gamesArr))
                foreach (var game in gamesArr.EnumerateArray())
                {
                    // A game without "productId" makes GetProperty throw, and the whole load then
                    // fails into the catch below.
                    var item = ParseGameItem(game);
                    games.Add(item);
                    // A featured game is the same instance in both lists, so an install-state
                    // change shows in both places.
                    if (featuredIds.Contains(item.ProductId))
                        featured.Add(item);
                }

            // The collections are get-only, so they are cleared and refilled rather than replaced.
            AllGames.Clear();
            FeaturedGames.Clear();
            foreach (var item in games) AllGames.Add(item);
            foreach (var item in featured) FeaturedGames.Add(item);
            OnPropertyChanged(nameof(HasFeatured));
        }
        catch (Exception)
        {
            // Network errors, timeouts and malformed JSON all end here with the same message.
            ErrorMessage = "Could not load the store. Check your connection and try again.";
        }
        finally
        {
            // Turning IsLoading off also raises IsEmpty, which then sees the new AllGames count.
            IsLoading = false;
        }
    }

    private StoreGameItem ParseGameItem(JsonElement game)
    {
        var productId = game.GetProperty("productId").GetString() ?? "";
        _settings.GetGameSettings(productId);
        var installDir = _settings.GetGameInstallDir(productId);
        var isInstalled = File.Exists(Path.Combine(installDir, ".manifest.json"));
        // Category is read first because both the Category property and the emoji choice use it.
        var category = game.TryGetProperty("category", out var cat) ? cat.GetString() ?? "" : "";

        // Missing or null text fields become "", but the banner and icon URLs stay null. If
        // "requiresSubscription" is present but not a boolean, GetBoolean throws and the whole
        // load fails.
        var item = new StoreGameItem
        {
            ProductId = productId,
            Name = game.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
            Description = game.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "",
            ShortDescription = game.TryGetProperty("shortDescription", out var sd) ? sd.GetString() ?? "" : "",
            Developer = game.TryGetProperty("developer", out var dev) ? dev.GetString() ?? "" : "",
            Category = category,
            BannerUrl = game.TryGetProperty("bannerUrl", out var bu) ? bu.GetString() : null,
            IconUrl = game.TryGetProperty("iconUrl", out var iu) ? iu.GetString() : null,
            IsInstalled = isInstalled,
            RequiresSubscription = game.TryGetProperty("requiresSubscription", out var rs) && rs.GetBoolean(),
            IconEmoji = GetProductEmoji(category, productId),
            IconGeometry = ProductIcons.Get(productId),
            BannerColor = GetProductColor(productId)
        };

        // A pack with no "price" gets 0, so it shows as included.
        if (game.TryGetProperty("contentPacks", out var packs))
            foreach (var pack in packs.EnumerateArray())
                item.ContentPacks.Add(new ContentPackItem
                {
                    PackId = pack.TryGetProperty("packId", out var pid) ? pid.GetString() ?? "" : "",
                    Name = pack.TryGetProperty("name", out var pn) ? pn.GetString() ?? "" : "",
                    Description = pack.TryGetProperty("description", out var pd) ? pd.GetString() ?? "" : "",
                    Size = pack.TryGetProperty("size", out var ps) ? ps.GetString() ?? "" : "",
                    Included = pack.TryGetProperty("included", out var inc) && inc.GetBoolean(),
                    Price = pack.TryGetProperty("price", out var price) ? price.GetDouble() : 0
                });

        return item;
    }

    private static string GetProductEmoji(string category, string productId)
    {
        // The three known products get fixed glyphs. Any other product gets a controller if its
        // category is "simulator", otherwise a package.
        return productId switch
        {
            "weldarel" => "🚗",
            "vds-trucks" => "🚛",
            "vds-hazard" => "⚠",
            _ => category == "simulator" ? "🎮" : "📦"
        };
    }

    private static string GetProductColor(string productId)
    {
        // Any unknown product gets the same indigo banner.
        return productId switch
        {
            "weldarel" => "#2563eb",
            "vds-trucks" => "#d97706",
            "vds-hazard" => "#dc2626",
            _ => "#6366f1"
        };
    }

    /// <summary>
    /// Returns true only on a real change, so callers raise dependent notifications just then. The
    /// name defaults to the calling property.
    /// </summary>
    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Only IsInstalled raises change notifications. ParseGameItem sets every other property once,
/// before the item reaches a collection.
/// </summary>
public class StoreGameItem : INotifyPropertyChanged
{
    private bool _isInstalled;

    public string ProductId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string ShortDescription { get; set; } = "";
    public string Developer { get; set; } = "";
    public string Category { get; set; } = "";
    public string? BannerUrl { get; set; }
    public string? IconUrl { get; set; }
    public string IconEmoji { get; set; } = "🎮";
    public string BannerColor { get; set; } = "#2563eb";
    /// <summary>Brand glyph for this title, if one exists.</summary>
    public StreamGeometry? IconGeometry { get; set; }
    /// <summary>True when a brand glyph exists for this title.</summary>
    public bool HasVectorIcon => IconGeometry != null;
    public bool RequiresSubscription { get; set; }
    public string PriceLabel => RequiresSubscription ? "Subscription" : "Free";
    /// <summary>
    /// A plain list, not observable: it is filled during parsing, before any binding sees the item.
    /// </summary>
    public List<ContentPackItem> ContentPacks { get; } = new();

    public bool IsInstalled
    {
        get => _isInstalled;
        set { if (_isInstalled != value) { _isInstalled = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsInstalled))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InstallButtonText))); } }
    }

    /// <summary>
    /// Re-raised by the IsInstalled setter, because this text is derived from it.
    /// </summary>
    public string InstallButtonText => IsInstalled ? "Open in library" : "View simulator";

    /// <summary>
    /// Bound to the install/open button.
    /// </summary>
    public ICommand? InstallCommand { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Plain data with no change notification; values are fixed after parsing.
/// </summary>
public class ContentPackItem
{
    public string PackId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Size { get; set; } = "";
    public bool Included { get; set; }
    public double Price { get; set; }
    public bool IsPaid => Price > 0;
    /// <summary>
    /// A Price of 4.5 shows as "$4.50". A Price of 0, or a negative one, shows as "Included".
    /// </summary>
    public string PriceDisplay => IsPaid ? $"${Price:F2}" : "Included";
}
