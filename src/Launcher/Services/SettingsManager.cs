/*
 * Keeps the launcher's configuration as JSON files under a per-user base directory:
 * launcher-settings.json for global settings, auth.json for sign-in and offline grants, and
 * games/<productId>/game-settings.json for each product. The constructor creates the directory and
 * loads global and auth settings at once. Game settings are read lazily on first request and
 * cached, so later saves write the same objects callers changed. Missing or corrupt files fall
 * back to defaults. WindowsStartup builds and writes the Run registry entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using WeldaRel.Core;

namespace WeldaRel.Launcher.Services;

/// <summary>
/// Centralized settings/configuration management.
/// Manages separate config files for global settings, per-game settings, and authentication.
/// </summary>
public class SettingsManager
{
    private readonly string BaseDir;
    private readonly string GlobalSettingsPath;
    private readonly string AuthPath;

    private GlobalSettings _global = new();
    private AuthSettings _auth = new();
    /// <summary>
    /// Cache keyed by product id. An entry exists only after GetGameSettings has been called for
    /// that id, and Save writes only cached entries.
    /// </summary>
    private readonly Dictionary<string, GameSettings> _games = new();

    public GlobalSettings Global => _global;
    public AuthSettings Auth => _auth;
    public string BaseDirectory => BaseDir;

    public SettingsManager(string? baseDirectory = null)
    {
        BaseDir = baseDirectory ?? GetBaseDirectory();
        GlobalSettingsPath = Path.Combine(BaseDir, "launcher-settings.json");
        AuthPath = Path.Combine(BaseDir, "auth.json");
        Directory.CreateDirectory(BaseDir);
        // Load runs last because it reads both paths set above.
        Load();
    }

    /// <summary>
    /// The default entry is cached before LoadGameSettings runs. The lookup is then repeated
    /// because a successful load replaces that entry with the deserialized object. A missing or
    /// unreadable file leaves the default, whose branch is public.
    /// </summary>
    public GameSettings GetGameSettings(string productId)
    {
        if (!_games.TryGetValue(productId, out var settings))
        {
            settings = new GameSettings { ProductId = productId };
            _games[productId] = settings;
            LoadGameSettings(productId);
        }
        return _games[productId];
    }

    /// <summary>
    /// Writes global settings, then auth, then each cached game. An exception from the global save
    /// or a game save stops the remaining writes, while auth errors are swallowed.
    /// </summary>
    public void Save()
    {
        SaveGlobalSettings();
        SaveAuthSettings();
        foreach (var game in _games.Values) SaveGameSettings(game);
    }

    public void SaveGlobal() => SaveGlobalSettings();
    public void SaveAuth() => SaveAuthSettings();
    /// <summary>
    /// An id never loaded through GetGameSettings has no cached entry, so nothing is written.
    /// </summary>
    public void SaveGame(string productId)
    {
        if (_games.TryGetValue(productId, out var settings)) SaveGameSettings(settings);
    }

    #region Private Methods

    private void Load()
    {
        LoadGlobalSettings();
        LoadAuthSettings();
    }

    private void LoadGlobalSettings()
    {
        try
        {
            if (File.Exists(GlobalSettingsPath))
            {
                var json = File.ReadAllText(GlobalSettingsPath);
                // A file holding JSON null deserializes to null and becomes fresh defaults.
                _global = JsonSerializer.Deserialize<GlobalSettings>(json) ?? new GlobalSettings();
            }
        }
        catch { _global = new GlobalSettings(); }

        // These fix-ups sit outside the try, so they also run after a missing or corrupt file.
        // Afterwards the default library is always non-empty, and it is added to LibraryPaths when
        // that list was empty.
        if (string.IsNullOrEmpty(_global.DefaultLibraryPath))
            _global.DefaultLibraryPath = GetDefaultLibraryPath();

        if (_global.LibraryPaths.Count == 0)
            _global.LibraryPaths.Add(_global.DefaultLibraryPath);
    }

    private void LoadAuthSettings()
    {
        try
        {
            if (File.Exists(AuthPath))
            {
                var json = File.ReadAllText(AuthPath);
                _auth = JsonSerializer.Deserialize<AuthSettings>(json) ?? new AuthSettings();
                // A stored "offlineAccess": null would overwrite the initializer, so the
                // dictionary is recreated to keep it non-null.
                _auth.OfflineAccess ??= new Dictionary<string, OfflineAccessGrant>();
            }
        }
        catch { _auth = new AuthSettings(); }
    }

    private void LoadGameSettings(string productId)
    {
        var path = GetGameSettingsPath(productId);
        try
        {
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                var settings = JsonSerializer.Deserialize<GameSettings>(json);
                if (settings != null)
                {
                    // ProductId is not serialized, so it is restored from the key used to find the
                    // file.
                    settings.ProductId = productId;
                    _games[productId] = settings;
                }
            }
        }
        catch { /* Keep defaults */ }
    }

    private void SaveGlobalSettings()
    {
        // Writing a temporary file and then moving it over the target with overwrite keeps the
        // previous file intact if the write fails partway. Exceptions reach the caller.
        var json = JsonSerializer.Serialize(_global, new JsonSerializerOptions { WriteIndented = true });
        var tmpPath = GlobalSettingsPath + ".tmp";
        File.WriteAllText(tmpPath, json);
        File.Move(tmpPath, GlobalSettingsPath, true);
    }

    private void SaveAuthSettings()
    {
        try
        {
            var json = JsonSerializer.Serialize(_auth, new JsonSerializerOptions { WriteIndented = true });
            // Written directly, with no temporary file. Any exception is discarded, so callers get
            // no signal when auth state was not saved.
            File.WriteAllText(AuthPath, json);
        }
        catch { }
    }

    private void SaveGameSettings(GameSettings settings)
    {
        var path = GetGameSettingsPath(settings.ProductId);
        // The per-product folder may not exist yet on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        var tmpPath = path + ".tmp";
        File.WriteAllText(tmpPath, json);
        File.Move(tmpPath, path, true);
    }

    /// <summary>
    /// Example: product abc maps to &lt;base&gt;/games/abc/game-settings.json.
    /// </summary>
    private string GetGameSettingsPath(string productId)
        => Path.Combine(BaseDir, "games", productId, "game-settings.json");

    /// <summary>
    /// Uses the product's own library override when set, otherwise the global default, then appends
    /// the product id: library D:\Games and product abc give D:\Games\abc. Calling this also loads
    /// and caches that product's settings.
    /// </summary>
    public string GetGameInstallDir(string productId)
    {
        var settings = GetGameSettings(productId);
        var library = string.IsNullOrEmpty(settings.LibraryPath) ? _global.DefaultLibraryPath : settings.LibraryPath;
        return Path.Combine(library, productId);
    }

    public void SetGameLibrary(string productId, string libraryPath)
    {
        var settings = GetGameSettings(productId);

        // Add to paths list if new
        if (!_global.LibraryPaths.Contains(libraryPath))
        {
            // Global settings are saved first. On failure the new path is removed again and the
            // exception rethrown, so memory still matches the file.
            _global.LibraryPaths.Add(libraryPath);
            try
            {
                SaveGlobal();
            }
            catch
            {
                _global.LibraryPaths.Remove(libraryPath);
                throw;
            }
        }

        // The previous value is kept so that a failed game save can restore it before rethrowing.
        // A library path that was already added to the global list and saved stays there.
        var previousLibraryPath = settings.LibraryPath;
        settings.LibraryPath = libraryPath;
        try
        {
            SaveGame(productId);
        }
        catch
        {
            settings.LibraryPath = previousLibraryPath;
            throw;
        }
    }

    /// <summary>
    /// Platforms other than macOS, Linux included, use LocalApplicationData.
    /// </summary>
    private static string GetBaseDirectory()
    {
        // macOS: ~/Library/Application Support/WeldaRel/
        // Windows: %LOCALAPPDATA%/WeldaRel/
        var appData = RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(appData, "WeldaRel");
    }

    /// <summary>
    /// Built from the same per-OS root rather than BaseDir, so a custom base directory passed to
    /// the constructor does not move the default library.
    /// </summary>
    private static string GetDefaultLibraryPath()
    {
        var appData = RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(appData, "WeldaRel", "Games");
    }

    #endregion
}

#region Configuration Models

/// <summary>
/// Global launcher settings (not game-specific).
/// Stored in launcher-settings.json.
/// </summary>
public class GlobalSettings
{
    [JsonPropertyName("defaultLibraryPath")]
    public string DefaultLibraryPath { get; set; } = "";

    [JsonPropertyName("libraryPaths")]
    public List<string> LibraryPaths { get; set; } = new();

    [JsonPropertyName("downloadBandwidthLimit")]
    public int DownloadBandwidthLimit { get; set; }

    [JsonPropertyName("autoStartOnBoot")]
    public bool AutoStartOnBoot { get; set; } = true;

    [JsonPropertyName("autoLaunchVdsOnBoot")]
    public bool AutoLaunchVdsOnBoot { get; set; }

    [JsonPropertyName("windowsStartupConfigured")]
    public bool WindowsStartupConfigured { get; set; }

    [JsonPropertyName("minimizeToTray")]
    public bool MinimizeToTray { get; set; }

    [JsonPropertyName("language")]
    public string Language { get; set; } = "en";
}

/// <summary>
/// Registers the current executable under the per-user Run key so Windows starts it at sign-in with
/// the startup argument, which IsStartupLaunch then detects.
/// </summary>
public static class WindowsStartup
{
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string ValueName = "VDS Hub";
    public const string StartupArgument = "--startup";

    /// <summary>
    /// Exact, case-sensitive match against any argument.
    /// </summary>
    public static bool IsStartupLaunch(string[] args)
        => Array.Exists(args, arg => string.Equals(arg, StartupArgument, StringComparison.Ordinal));

    /// <summary>
    /// Null means disabled. Example: C:\Apps\Hub.exe becomes "C:\Apps\Hub.exe" --startup, quoted so
    /// that spaces survive. A blank path, or one already containing a quote, throws
    /// ArgumentException.
    /// </summary>
    public static string? GetCommand(bool enabled, string? executablePath)
    {
        if (!enabled) return null;
        if (string.IsNullOrWhiteSpace(executablePath) || executablePath.Contains('"'))
            throw new ArgumentException("The Hub executable path is invalid.", nameof(executablePath));
        return $"\"{executablePath}\" {StartupArgument}";
    }

    /// <summary>
    /// Does nothing off Windows. When enabling, a null ProcessPath makes GetCommand throw before
    /// the registry is touched. Disabling deletes the value and tolerates its absence.
    /// </summary>
    public static void SetEnabled(bool enabled)
    {
        if (!OperatingSystem.IsWindows()) return;

        var command = GetCommand(enabled, Environment.ProcessPath);
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
        if (command is null)
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        else
            key.SetValue(ValueName, command, Microsoft.Win32.RegistryValueKind.String);
    }
}

/// <summary>
/// Auth state stored separately from game settings.
/// </summary>
public class AuthSettings
{
    [JsonPropertyName("lastEmail")]
    public string? LastEmail { get; set; }

    [JsonPropertyName("tokens")]
    public StoredTokens? Tokens { get; set; }

    /// <summary>
    /// LoadAuthSettings replaces a null value read from the file, so this map is non-null after
    /// loading.
    /// </summary>
    [JsonPropertyName("offlineAccess")]
    public Dictionary<string, OfflineAccessGrant> OfflineAccess { get; set; } = new();
}

public class StoredTokens
{
    [JsonPropertyName("idToken")]
    public string? IdToken { get; set; }

    [JsonPropertyName("accessToken")]
    public string? AccessToken { get; set; }

    [JsonPropertyName("refreshToken")]
    public string? RefreshToken { get; set; }

    [JsonPropertyName("expiresAt")]
    public DateTime ExpiresAt { get; set; }

    /// <summary>
    /// Plain field-by-field copies between the stored form and the core's VDSTokens.
    /// </summary>
    public VDSTokens ToVDSTokens() => new()
    {
        IdToken = IdToken,
        AccessToken = AccessToken,
        RefreshToken = RefreshToken,
        ExpiresAt = ExpiresAt
    };

    public static StoredTokens FromVDSTokens(VDSTokens tokens) => new()
    {
        IdToken = tokens.IdToken,
        AccessToken = tokens.AccessToken,
        RefreshToken = tokens.RefreshToken,
        ExpiresAt = tokens.ExpiresAt
    };
}

public class OfflineAccessGrant
{
    [JsonPropertyName("productId")]
    public string ProductId { get; set; } = "";

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("grantedAt")]
    public DateTime GrantedAt { get; set; }

    [JsonPropertyName("expiresAt")]
    public DateTime ExpiresAt { get; set; }
}

/// <summary>
/// Per-game settings stored in games/&lt;productId&gt;/game-settings.json.
/// </summary>
public class GameSettings
{
    [JsonIgnore] // set externally from the settings dictionary key
    public string ProductId { get; set; } = "";

    [JsonPropertyName("branch")]
    public string Branch { get; set; } = "public";

    /// <summary>
    /// Locally remembered private branches.
    /// </summary>
    [JsonPropertyName("unlockedBranches")]
    public List<string> UnlockedBranches { get; set; } = new();

    /// <summary>
    /// Pinned version ID.
    /// </summary>
    [JsonPropertyName("pinnedVersion")]
    public string? PinnedVersion { get; set; }

    /// <summary>
    /// Custom install directory override (null = default library).
    /// </summary>
    [JsonPropertyName("libraryPath")]
    public string? LibraryPath { get; set; }

    /// <summary>
    /// Stored under the key automaticUpdates, not the property name.
    /// </summary>
    [JsonPropertyName("automaticUpdates")]
    public bool AutoUpdate { get; set; }

    /// <summary>
    /// Extra launch arguments passed to the game executable.
    /// </summary>
    [JsonPropertyName("launchOptions")]
    public string LaunchOptions { get; set; } = "";

    /// <summary>
    /// The public branch is always unlocked. Any other id needs an exact, case-sensitive entry in
    /// UnlockedBranches.
    /// </summary>
    public bool IsBranchUnlocked(string branchId) => branchId == "public" || UnlockedBranches.Contains(branchId);

    /// <summary>
    /// Adds only when absent, so repeated unlocks leave one entry. Nothing is persisted until the
    /// owning SettingsManager saves this game.
    /// </summary>
    public void UnlockBranch(string branchId)
    {
        if (!UnlockedBranches.Contains(branchId)) UnlockedBranches.Add(branchId);
    }
}

#endregion
