/*
 * Headless Avalonia tests that open the Hub's main, settings and activation windows, plus
 * Program.Main, over a fresh settings folder. The API answers each test needs are set beforehand
 * through Api helpers. Each test clicks controls by raising their Click event. Because the windows
 * load data asynchronously, the tests poll with Api.Until before asserting on what the UI shows or
 * on what a launched game wrote to its arguments file.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using WeldaRel.Core;
using WeldaRel.Launcher;
using WeldaRel.Launcher.Services;
using WeldaRel.Launcher.ViewModels;
using WeldaRel.Launcher.Views;

namespace WeldaRel.Tests;

/// <summary>The Hub's windows as Program and App open them, on a fresh default settings folder.</summary>
public class WindowTests
{
    /// <summary>
    /// Api.Reset comes first, and XDG_DATA_HOME is pointed at a new temp folder before the
    /// LauncherService is built, so its settings start from defaults and no state leaks between
    /// tests.
    /// </summary>
    static LauncherService FreshHub()
    {
        Api.Reset();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Api.TempDir());
        return new LauncherService();
    }

    /// <summary>
    /// The first product requires a subscription. The second has an empty shortName, so the tests
    /// expect its full name "VDS Trucks" in the list and the price label "Free".
    /// </summary>
    static void Catalog() => Api.Json("/api/store/catalog", new
    {
        featured = new[] { "weldarel" },
        games = new object[]
        {
            new { productId = "weldarel", name = "VDS Pro Driving", shortName = "VDS Pro", category = "simulator", requiresSubscription = true },
            new { productId = "vds-trucks", name = "VDS Trucks", shortName = "", category = "simulator", shortDescription = "Trucks" },
        }
    });

    /// <summary>
    /// Raising ClickEvent directly runs the handlers attached to Click without any pointer input.
    /// </summary>
    static void Click(Control control) => control.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    /// <summary>
    /// First throws when no button has exactly this string content, which fails the test at once.
    /// </summary>
    static Button ButtonWith(Control root, string content) =>
        root.GetVisualDescendants().OfType<Button>().First(button => button.Content as string == content);

    /// <summary>
    /// The wait covers the asynchronous load: callers may assert only after the first row is
    /// selected and the detail view has a DataContext.
    /// </summary>
    static async Task<(MainWindow Window, ListBox List)> Open(bool startup = false)
    {
        var window = new MainWindow(startup);
        window.Show();
        var list = window.FindControl<ListBox>("GameList")!;
        await Api.Until(() => list.SelectedIndex == 0 && window.FindControl<GameDetailView>("GameDetailView")!.DataContext != null);
        return (window, list);
    }

    [AvaloniaFact]
    public async Task J1_TheHubListsOneRowPerProductAndUnlockedBranchAndSelectsTheFirst()
    {
        // Two branches are unlocked and one is locked. The expected rows show the public branch as
        // the product row itself and beta as an extra row, while the locked branch gets no row.
        Api.SignIn(FreshHub());
        Catalog();
        Api.Json("/api/depot/branches", new { branches = new object[]
        {
            new { branchId = "public", name = "Standard", isUnlocked = true },
            new { branchId = "beta", name = "Beta", isUnlocked = true },
            new { branchId = "client-x", name = "Locked", isUnlocked = false },
        } });
        var (window, list) = await Open();

        var rows = list.Items.Cast<LibraryGameItem>().ToList();
        Assert.Equal(["VDS Pro", "Beta", "VDS Trucks", "Beta"], rows.Select(row => row.DisplayName));
        // Branch rows are keyed as product, two dashes, then branch.
        Assert.Equal("weldarel--beta", rows[1].Key);
        // The first row is selected, so the detail title uses the full name and not the short name
        // shown in the list.
        Assert.Equal("VDS Pro Driving", ((GameDetailViewModel)window.FindControl<GameDetailView>("GameDetailView")!.DataContext!).GameTitle);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AnUnreachableCatalogStillListsVdsPro()
    {
        // With no catalog answer set, the list still falls back to a single VDS Pro row.
        FreshHub();
        var (window, list) = await Open();
        var row = Assert.Single(list.Items.Cast<LibraryGameItem>());
        Assert.Equal(("weldarel", "VDS Pro"), (row.ProductId, row.DisplayName));
        window.Close();
    }

    [AvaloniaFact]
    public async Task J2_TheStoreRetriesItsCatalogAndOpensATitleInTheLibrary()
    {
        FreshHub();
        var (window, list) = await Open();
        var store = window.FindControl<StoreView>("StoreView")!;
        var model = (StoreViewModel)store.DataContext!;
        // No catalog has been set yet, so the store reaches its error state before the test opens
        // it.
        await Api.Until(() => model.HasError);

        Click(window.FindControl<Button>("StoreButton")!);
        Assert.True(store.IsVisible);
        // The catalog only becomes available after the failure, so only the "Try again" click can
        // load it.
        Catalog();
        await Api.Until(() => store.GetVisualDescendants().OfType<Button>().Any(b => b.Content as string == "Try again"));
        Click(ButtonWith(store, "Try again"));
        await Api.Until(() => model.AllGames.Count == 2);
        // requiresSubscription true gives "Subscription"; the second title lacks it and gives
        // "Free".
        Assert.Equal(["Subscription", "Free"], model.AllGames.Select(game => game.PriceLabel));
        Assert.False(model.HasError);

        await Api.Until(() => store.GetVisualDescendants().OfType<Button>().Count(b => b.Classes.Contains("catalog")) == 2);
        // The second catalog card is VDS Trucks. Clicking it adds that title to the library,
        // selects it at index 1 and hides the store.
        Click(store.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("catalog")).ElementAt(1));
        Assert.Equal(["weldarel", "vds-trucks"], list.Items.Cast<LibraryGameItem>().Select(row => row.ProductId));
        Assert.Equal(1, list.SelectedIndex);
        Assert.False(store.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task J13_ReleaseNotesShowTheDepotsChangelog()
    {
        FreshHub();
        Catalog();
        await Api.Publish(new() { ["a.txt"] = "a" }, "1.4.0");
        var (window, _) = await Open();
        ((GameDetailViewModel)window.FindControl<GameDetailView>("GameDetailView")!.DataContext!).ViewChangelogCommand.Execute(null);

        var overlay = window.FindControl<Panel>("ChangelogOverlay")!;
        await Api.Until(() => overlay.IsVisible);
        var entry = Assert.Single((IEnumerable<ChangelogEntry>)window.FindControl<ItemsControl>("ChangelogList")!.ItemsSource!);
        Assert.Equal(("1.4.0", "Notes for 1.4.0"), (entry.Version, entry.Notes));
        window.Close();
    }

    [AvaloniaFact]
    public async Task J18_AStartupLaunchWithBothSettingsOnStartsVdsPro()
    {
        var launcher = FreshHub();
        // VDS Trucks is listed first, yet the startup launch must still start VDS Pro.
        Api.Json("/api/store/catalog", new { games = new object[] { new { productId = "vds-trucks" }, new { productId = "weldarel" } } });
        var (game, argsFile) = Api.Game();
        await Api.Publish(new() { ["VDSPro.exe"] = game }, "1.0.0");
        // The game is installed before any window opens, so a startup launch has something to run.
        await launcher.StartDownloadAsync();

        // With only "Start VDS Hub when I sign in" on, the Hub opens on its first row as usual.
        var (window, _) = await Open(startup: true);
        window.Close();
        // A missing arguments file proves the game was not started while only the Hub startup
        // choice was on.
        Assert.False(File.Exists(argsFile));

        launcher.Settings.Global.AutoLaunchVdsOnBoot = true;
        launcher.Settings.SaveGlobal();
        // Once the setting is saved to disk, a new startup window launches the game without any
        // user action. No one is signed in, so the only argument is the signed-out flag.
        window = new MainWindow(true);
        window.Show();
        await Api.Until(() => File.Exists(argsFile));
        Assert.Equal("--vds-hub-signed-out", File.ReadAllText(argsFile).Trim());
        window.Close();
    }

    [AvaloniaFact]
    public async Task J20_ActivationRefusesMalformedCodesAndShowsTheLicenceServicesAnswer()
    {
        Api.Reset();
        // The challenge endpoint is set to answer 403 with "inactive", so the test can check how
        // that answer is shown.
        Api.Json("/api/machine/challenge", new { error = "inactive" }, 403);
        var window = new MachineActivationWindow(Api.Launcher(machineStore: new MemoryStore()));
        window.Show();
        var code = window.FindControl<TextBox>("CodeInput")!;
        var status = window.FindControl<TextBlock>("StatusText")!;

        // A code of only two groups gets the message asking for the full activation code.
        code.Text = "1234-5678";
        Click(window.FindControl<Button>("ActivateButton")!);
        await Api.Until(() => status.Text != "Activating…");
        Assert.Equal("Enter the full activation code supplied for this PC.", status.Text);

        // A full eight-group code is sent to the challenge endpoint, and its "inactive" answer
        // becomes the status text.
        code.Text = "0123-4567-89AB-CDEF-0123-4567-89AB-CDEF";
        Click(window.FindControl<Button>("ActivateButton")!);
        await Api.Until(() => status.Text != "Activating…");
        Assert.Equal("This licence is inactive. Please contact your supplier.", status.Text);
        Assert.Contains("/api/machine/challenge", Api.Requests);
        window.Close();
    }

    [AvaloniaFact]
    public async Task J17_SettingsSaveLibraryFoldersAndStartupChoices()
    {
        var launcher = FreshHub();
        // The Hub startup choice is saved as off first, so the test can show that checking the VDS
        // startup box turns it on as well.
        launcher.Settings.Global.AutoStartOnBoot = false;
        launcher.Settings.SaveGlobal();
        var model = new SettingsViewModel(launcher);
        var window = new SettingsWindow { DataContext = model };
        window.Show();
        model.AddLibraryPath("/games/extra");
        window.FindControl<CheckBox>("VdsStartupCheckBox")!.IsChecked = true;
        Assert.True(model.AutoStartOnBoot);
        Click(ButtonWith(window, "Save changes"));

        // A new SettingsManager reads the folder from disk, which proves "Save changes" wrote the
        // file.
        var saved = new SettingsManager(launcher.Settings.BaseDirectory).Global;
        Assert.True(saved.AutoLaunchVdsOnBoot && saved.AutoStartOnBoot);
        Assert.Contains("/games/extra", saved.LibraryPaths);
        Assert.False(window.IsVisible);
    }
}

/// <summary>
/// This store keeps the machine credential in a field, so activation tests never read or write a
/// real credential store.
/// </summary>
public sealed class MemoryStore : IMachineCredentialStore
{
    public string? Value;
    public string? Load() => Value;
    public void Save(string value) => Value = value;
}

/// <summary>Program.Main's own paths that start no window.</summary>
public class ProgramTests
{
    /// <summary>
    /// Program is looked up by name and Main is invoked through reflection.
    /// </summary>
    static readonly System.Reflection.MethodInfo Main =
        typeof(App).Assembly.GetType("WeldaRel.Launcher.Program")!.GetMethod("Main")!;

    [Fact]
    public async Task J21_APlayLinkStartsTheLessonWithoutAWindow()
    {
        Api.Reset();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Api.TempDir());
        var (game, argsFile) = Api.Game();
        await Api.Publish(new() { ["VDSPro.exe"] = game }, "1.0.0");
        await new LauncherService().StartDownloadAsync();

        // The test expects the module and lesson from the link's query to become game arguments,
        // with no window opened.
        Main.Invoke(null, [new[] { "weldarel://play?product=weldarel&module=town&lesson=t-1" }]);
        await Api.Until(() => File.Exists(argsFile));
        Assert.Equal("--vds-module town --vds-lesson t-1 --vds-hub-signed-out", File.ReadAllText(argsFile).Trim());
    }

    [Fact]
    public void J22_ASecondCopyExits()
    {
        // Holding this named mutex makes Main see another running copy. The ten-second wait then
        // shows that Main returns instead of opening a window.
        using var first = new Mutex(true, "WeldaRel.VDSHub.SingleInstance", out _);
        var second = Task.Run(() => Main.Invoke(null, [Array.Empty<string>()]));
        Assert.True(second.Wait(TimeSpan.FromSeconds(10)));
    }
}
