/*
 * Drives the Hub's view models, and one window, against the loopback service. Each test registers
 * routes and creates a launcher with its own settings folder. It then does what a user would do
 * and asserts the displayed text and the files and settings left behind. Long-running work is
 * awaited with Api.Until, which keeps the headless UI thread moving. Installed publishes version
 * 1.0.0 with a launchable script and a lessons file, then downloads it, so later tests start from
 * a ready install.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using WeldaRel.Launcher.Services;
using WeldaRel.Launcher.ViewModels;
using WeldaRel.Launcher.Views;

namespace WeldaRel.Tests;

public class ViewModelTests
{
    static async Task<(LauncherService Launcher, string ArgsFile)> Installed()
    {
        // Resetting first keeps routes left by an earlier test from leaking into this one.
        Api.Reset();
        var (game, args) = Api.Game();
        await Api.Publish(new() { ["VDSPro.exe"] = game, ["lessons.json"] = "[1,2,3]" }, "1.0.0");
        var launcher = Api.Launcher();
        await launcher.StartDownloadAsync();
        return (launcher, args);
    }

    [AvaloniaFact]
    public async Task J3_TheGamePageShowsStateVersionSizeNewsPacksAndPlaytime()
    {
        Api.Reset();
        await Api.Publish(new() { ["VDSPro.exe"] = "game" }, "2.0.0");
        // Six news items are served, but the test expects the page to keep only four.
        Api.Json("/api/news", new { news = Enumerable.Range(1, 6).Select(i => new { id = $"n{i}", title = $"News {i}", category = "release" }) });
        Api.Json("/api/store/product/weldarel", new { contentPacks = new[] { new { packId = "p", name = "City", included = true }, new { packId = "q", name = "Night", included = false } } });
        Api.Json("/api/me", new { user = new { email = "a@b.c" }, stats = new { playtimeSeconds = 5400 } });
        var launcher = Api.Launcher();
        Api.SignIn(launcher);
        var page = new GameDetailViewModel(launcher, "weldarel", "VDS Pro");

        await page.InitializeAsync();
        Assert.Equal(("Not installed", "Install", true), (page.StateLabel, page.ButtonText, page.IsButtonEnabled));
        // The size 4.0 B is the four-byte file published above.
        Assert.Equal(("v2.0.0", "4.0 B", "public"), (page.VersionDisplay, page.InstallSizeDisplay, page.CurrentBranch));
        Assert.Equal(4, page.News.Count);
        Assert.Equal(["✓ Included", "Free"], page.ContentPacks.Select(pack => pack.StatusDisplay));
        // 5400 playtime seconds must be shown as 1.5 hours.
        Assert.Equal("1.5 hours", page.PlaytimeDisplay);

        // With every route removed, each call gets 404, and the page must show that as unavailable
        // with a retry button.
        Api.Reset();
        await page.RefreshAsync();
        Assert.Equal(("Currently unavailable", "Retry connection"), (page.StateLabel, page.ButtonText));
        page.Dispose();
    }

    [AvaloniaFact]
    public async Task TheMainButtonInstallsThenPlaysAndAnUpdateStaysOptionalWhenThePageCanPlay()
    {
        Api.Reset();
        var (game, _) = Api.Game();
        await Api.Publish(new() { ["VDSPro.exe"] = game }, "1.0.0");
        var launcher = Api.Launcher();
        var page = new GameDetailViewModel(launcher, "weldarel");
        await page.RefreshAsync();
        page.MainButtonCommand.Execute(null);
        await Api.Until(() => page.ButtonText == "Play");

        // Appending a newline changes the file's content, so the new release differs from the
        // installed one.
        await Api.Publish(new() { ["VDSPro.exe"] = game + "\n" }, "1.1.0");
        await page.RefreshAsync();
        // While the page can play, an update is offered but stays optional: the main button still
        // reads Play.
        Assert.Equal(("Play", true, true), (page.ButtonText, page.IsUpdateAvailable, page.CanUpdateGame));
        page.UpdateGameCommand.Execute(null);
        await Api.Until(() => page.ButtonText == "Play" && !page.IsUpdateAvailable && page.VersionDisplay == "v1.1.0");

        // With auto-update on, the awaited refresh itself is expected to install 1.2.0, with no
        // polling.
        launcher.SaveGamePreferences("public", "", autoUpdate: true);
        await Api.Publish(new() { ["VDSPro.exe"] = game + "\n\n" }, "1.2.0");
        await page.RefreshAsync();
        Assert.Equal(("Play", "v1.2.0"), (page.ButtonText, page.VersionDisplay));
        page.Dispose();
    }

    [AvaloniaFact]
    public async Task J7_VrLaunchesOnWindowsWithItsArguments()
    {
        var (launcher, argsFile) = await Installed();
        // Only a Windows page may offer VR, even when the game is installed.
        var other = new GameDetailViewModel(launcher, "weldarel", isWindows: false);
        await other.RefreshAsync();
        Assert.False(other.CanLaunchVr);
        other.Dispose();

        var page = new GameDetailViewModel(launcher, "weldarel", isWindows: true);
        await page.RefreshAsync();
        Assert.True(page.CanLaunchVr);
        page.PlayInVrWithEyeTrackingCommand.Execute(null);
        await Api.Until(() => File.Exists(argsFile));
        // Nobody is signed in, so the VR flags are expected before the signed-out marker.
        Assert.StartsWith("-vr -vrEyeTracking --vds-hub-signed-out", File.ReadAllText(argsFile));
        page.Dispose();
    }

    [AvaloniaFact]
    public async Task J8_J9_VerifyFindsDamagedFilesAndRepairRestoresThem()
    {
        var (launcher, _) = await Installed();
        var lessons = Path.Combine(launcher.GameDirectory, "lessons.json");
        // The damaged text has the same length as the original, so only a content check can catch
        // it. The expected 7.0 B is that file's size.
        File.WriteAllText(lessons, "[9,9,9]");
        var page = new GameDetailViewModel(launcher, "weldarel");
        page.VerifyFilesCommand.Execute(null);
        await Api.Until(() => !page.IsVerifying && page.StatusMessage.StartsWith("1 files"));

        var properties = new PropertiesViewModel(launcher, "weldarel");
        await properties.VerifyFilesAsync();
        Assert.Equal(("1 files need repair (7.0 B)", true), (properties.VerifyStatus, properties.CanRepair));

        // Repair must bring back the published content of the damaged file.
        await properties.RepairFilesAsync();
        Assert.Equal("Repair complete. All files verified.", properties.VerifyStatus);
        Assert.Equal("[1,2,3]", File.ReadAllText(lessons));
        page.Dispose();
    }

    [AvaloniaFact]
    public async Task J10_PropertiesUnlockBetaAndPinAnOlderRelease()
    {
        Api.Reset();
        var launcher = Api.Launcher();
        Api.SignIn(launcher);
        var betaOpen = false;
        // The handler reads betaOpen on every request, so once an unlock succeeds the next branch
        // list includes beta.
        Api.Routes["/api/depot/branches"] = _ => (200, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { branches = new object[]
        {
            new { branchId = "public", name = "Standard", version = "1.1.0", isUnlocked = true },
            new { branchId = "beta", name = "Beta", isUnlocked = betaOpen },
        } }));
        Api.Routes["/api/depot/branch/unlock"] = request =>
        {
            // Only a body containing the password open unlocks the branch. Anything else gets an
            // error body, still with status 200.
            betaOpen = new StreamReader(request.InputStream).ReadToEnd().Contains("\"password\":\"open\"");
            return (200, betaOpen ? "{}"u8.ToArray() : "{\"error\":\"wrong\"}"u8.ToArray());
        };
        // The beta-branch entry must not appear among the public branch's releases, and the active
        // entry is labelled as the current release.
        Api.Json("/api/depot/weldarel/manifests/linux/public", new { manifests = new object[]
        {
            new { version = "1.0.0", createdAt = "2026-10-01T00:00:00Z" },
            new { version = "1.1.0", createdAt = "2026-11-01T00:00:00Z", isActive = true },
            new { version = "1.2.0", branch = "beta" },
        } });
        var model = new PropertiesViewModel(launcher, "weldarel", "VDS Pro");
        var window = new PropertiesWindow { DataContext = model };
        window.Show();
        // Branches and releases load in the background. Waiting on CanChooseRelease avoids
        // asserting against half-filled lists.
        await Api.Until(() => model.CanChooseRelease);

        // A locked branch is left out of the list until it is unlocked.
        Assert.Equal(["Standard · 1.1.0"], model.AvailableBranches.Select(b => b.DisplayName));
        Assert.Equal(["Latest available", "1.0.0 · 1 Oct 2026", "1.1.0 · Current release · 1 Nov 2026"], model.AvailableReleases.Select(r => r.DisplayName));
        Assert.False(await model.UnlockBranchAsync("beta", "closed"));
        Assert.True(await model.UnlockBranchAsync("beta", "open"));
        Assert.Equal(("✓ Unlocked", 2), (model.BetaButtonText, model.AvailableBranches.Count));
        // The unlock changes the branch data, so the test waits again for the release list to be
        // choosable.
        await Api.Until(() => model.CanChooseRelease);

        model.AutoUpdate = true;
        // Picking a specific older release is expected to switch auto-update off and keep it
        // unavailable.
        model.SelectedRelease = model.AvailableReleases[1];
        Assert.False(model.AutoUpdate || model.CanAutoUpdate);
        // Clicking through the view tree checks that the button is wired to saving and that a
        // successful save closes the window.
        window.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Save changes").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(("1.0.0", false), (launcher.PinnedVersion, launcher.AutoUpdate));
        Assert.False(window.IsVisible);
    }

    [AvaloniaFact]
    public void PropertiesCannotSaveABranchThatIsNoLongerAllowedOrAfterTheHubMovedOn()
    {
        var launcher = Api.Launcher();
        var model = new PropertiesViewModel(launcher, "weldarel");
        // Saving is allowed only while the launcher's current product is the one the model was
        // opened for.
        Assert.True(model.CanSave);
        launcher.SetCurrentProduct("vds-trucks");
        Assert.False(model.CanSave);
        Assert.False(model.Save());
    }

    [AvaloniaFact]
    public async Task J11_MovingTheInstallMovesTheFolderAndSavesTheLibrary()
    {
        var (launcher, _) = await Installed();
        var before = launcher.GameDirectory;
        var library = Api.TempDir();
        var model = new PropertiesViewModel(launcher, "weldarel");
        model.SetInstallLocation(library);

        // An empty status means the move finished without an error.
        Assert.Equal("", model.VerifyStatus);
        Assert.False(Directory.Exists(before));
        Assert.True(File.Exists(Path.Combine(library, "weldarel", "lessons.json")));
        Assert.Equal(library, new SettingsManager(launcher.Settings.BaseDirectory).GetGameSettings("weldarel").LibraryPath);
        Assert.Equal(LauncherState.Ready, await StateOf(launcher));

        // This path resolves to the library the game already sits in, and the move must fail with
        // the Could not move files message.
        model.SetInstallLocation(library + "/../" + Path.GetFileName(library));
        Assert.StartsWith("Could not move files", model.VerifyStatus);

        // The test treats /dev/shm as a separate volume, where a plain directory rename is not
        // enough. The files must arrive there and leave the old library.
        var otherVolume = Directory.CreateDirectory("/dev/shm/vds-test-" + Guid.NewGuid().ToString("N")).FullName;
        model.SetInstallLocation(otherVolume);
        Assert.True(File.Exists(Path.Combine(otherVolume, "weldarel", "lessons.json")));
        Assert.False(Directory.Exists(Path.Combine(library, "weldarel")));
        Directory.Delete(otherVolume, true);
    }

    static async Task<LauncherState> StateOf(LauncherService launcher)
    {
        var state = LauncherState.Checking;
        // Only the state argument is kept, so the last event raised during the check wins.
        // Checking is returned if no event fires.
        void Record(LauncherState s, string? v, string? z, string? m) => state = s;
        launcher.StatusChanged += Record;
        await launcher.CheckForUpdatesAsync();
        launcher.StatusChanged -= Record;
        return state;
    }

    [AvaloniaFact]
    public async Task J12_BrowseLocalFilesOpensTheInstallFolder()
    {
        var (launcher, _) = await Installed();
        using var opener = new FakeOpener();
        // BrowseLocalFiles hands the install folder to xdg-open, which resolves to the logging
        // script on PATH.
        new PropertiesViewModel(launcher, "weldarel").BrowseLocalFiles();
        await Api.Until(() => File.Exists(opener.Log));
        Assert.Equal(launcher.GameDirectory, File.ReadAllText(opener.Log).Trim());
    }

    [AvaloniaFact]
    public async Task J14_J15_SignInThroughTheBrowserThenSignOut()
    {
        Api.Reset();
        using var opener = new FakeOpener();
        // The start route builds the browser URL from the callback_port query value, so fetching
        // that URL reaches the Hub's local callback listener.
        Api.Routes["/api/login/start"] = request => (200, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
        { url = $"http://127.0.0.1:{request.QueryString["callback_port"]}/callback?id_token={Api.Jwt("user-7")}&refresh_token=r&expires_in=600" }));
        Api.Json("/api/me", new { user = new { email = "learner@example.test" }, capabilities = new { productSubscriptions = new { weldarel = new { status = "active" } } } });
        var launcher = Api.Launcher();
        var settings = new SettingsViewModel(launcher);

        // The task is not awaited yet, so the busy state can be checked while sign-in waits for
        // its callback.
        var login = settings.LoginAsync();
        Assert.False(settings.IsNotBusy);
        await Api.Until(() => File.Exists(opener.Log));
        // Fetching the logged URL plays the browser's part and completes the sign-in.
        using (var browser = new HttpClient()) await browser.GetStringAsync(File.ReadAllText(opener.Log).Trim());
        await login;

        Assert.Equal((true, "learner@example.test", "✓ Active Subscription"), (settings.IsLoggedIn, settings.UserEmail, settings.SubscriptionStatus));
        // A fresh SettingsManager reads from disk, which shows that the tokens and the offline
        // grant from the active subscription were saved.
        var saved = new SettingsManager(launcher.Settings.BaseDirectory).Auth;
        Assert.Equal((Api.Jwt("user-7"), "r"), (saved.Tokens!.IdToken, saved.Tokens.RefreshToken));
        Assert.True(saved.OfflineAccess.ContainsKey("weldarel"));

        settings.Logout();
        saved = new SettingsManager(launcher.Settings.BaseDirectory).Auth;
        // Sign-out must clear the tokens, the remembered email and every offline grant on disk.
        Assert.Equal((null, null, 0), (saved.Tokens, saved.LastEmail, saved.OfflineAccess.Count));
        Assert.False(settings.IsLoggedIn);
    }

    [AvaloniaFact]
    public void SettingsRollBackWhenTheyCannotBeSaved()
    {
        var launcher = Api.Launcher();
        var model = new SettingsViewModel(launcher) { AutoLaunchVdsOnBoot = true };
        model.AddLibraryPath("/games/more");
        // A directory at the temporary settings path makes the save fail, so both the startup flag
        // and the added library must be undone.
        Directory.CreateDirectory(Path.Combine(launcher.Settings.BaseDirectory, "launcher-settings.json.tmp"));

        Assert.False(model.Save());
        Assert.False(launcher.Settings.Global.AutoLaunchVdsOnBoot);
        Assert.DoesNotContain("/games/more", launcher.Settings.Global.LibraryPaths);
        Assert.StartsWith("Could not save settings", model.StartupError);
    }

    [AvaloniaFact]
    public async Task TheStoreParsesItsCatalogAndKeepsTitlesWhenALaterLoadFails()
    {
        Api.Reset();
        var settings = new SettingsManager(Api.TempDir());
        // The featured id that is missing from the games must be dropped, leaving only B as
        // featured.
        Api.Json("/api/store/catalog", new { featured = new[] { "b", "missing" }, games = new object[]
        {
            new { productId = "a", name = "A", contentPacks = new[] { new { name = "P", price = 4.5 } } },
            new { productId = "b", name = "B", requiresSubscription = true },
        } });
        var store = new StoreViewModel(settings);
        await store.LoadCatalogAsync();
        Assert.Equal(["A", "B"], store.AllGames.Select(g => g.Name));
        Assert.Equal("B", Assert.Single(store.FeaturedGames).Name);
        Assert.Equal("$4.50", store.AllGames[0].ContentPacks[0].PriceDisplay);
        Assert.False(store.IsEmpty);

        // A game without a productId fails the load, and the titles from the earlier load must
        // remain.
        Api.Json("/api/store/catalog", new { games = new[] { new { name = "no id" } } });
        await store.LoadCatalogAsync();
        Assert.True(store.HasError);
        Assert.Equal(2, store.AllGames.Count);

        // An empty game list is a successful load that sets IsEmpty, unlike the failed load above.
        Api.Json("/api/store/catalog", new { games = Array.Empty<object>() });
        await store.LoadCatalogAsync();
        Assert.True(store.IsEmpty);
    }
}
