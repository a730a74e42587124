/*
 * Checks the launcher's pure rules with fixed inputs: deep-link parsing, offline-access expiry,
 * download percentages, the Windows startup command and settings persistence. Only the settings
 * test touches disk, and it uses its own temporary folder.
 */
using WeldaRel.Core;
using WeldaRel.Launcher.Services;

namespace WeldaRel.Tests;

public class RuleTests
{
    /// <summary>
    /// Rows with null expectations must produce no request at all: a missing module, a non-play
    /// action, any .. segment, or a plain argument. A slash inside a module is stripped (a/b gives
    /// ab), and a link without a product falls back to weldarel.
    /// </summary>
    [Theory]
    [InlineData("weldarel://play?product=vds-trucks&module=m.1&lesson=l-2", "vds-trucks", "--vds-module m.1 --vds-lesson l-2")]
    [InlineData("weldarel://play?module=a/b", "weldarel", "--vds-module ab")]
    [InlineData("weldarel://play?product=x", null, null)]
    [InlineData("weldarel://open?module=m", null, null)]
    [InlineData("weldarel://play?module=../etc", null, null)]
    [InlineData("weldarel://play?module=a/../b", null, null)]
    [InlineData("--startup", null, null)]
    public void PlayLinksAreParsedAndCleaned(string link, string? product, string? gameArgs)
    {
        var request = DeepLink.TryParse([link]);
        Assert.Equal(product, request?.ProductId);
        Assert.Equal(gameArgs, request?.ToGameArgs());
    }

    [Fact]
    public void OfflineAccessFollowsTheSubscriptionAndItsGracePeriod()
    {
        // Status matching ignores case, and a trial whose end date cannot be parsed still gets the
        // same 30 days as an active plan. Partial days round up: 2.1 days gives 3, one hour gives
        // 1 and no time left gives 0.
        var now = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
        Assert.True(OfflineAccessPolicy.CanGrantAccess(new ProductSubscription { status = "ACTIVE" }));
        Assert.Equal(now.AddDays(30), OfflineAccessPolicy.CalculateExpiry(new ProductSubscription { status = "active" }, now));
        Assert.Equal(now.AddDays(30), OfflineAccessPolicy.CalculateExpiry(new ProductSubscription { status = "trial", trialEndsAt = "soon" }, now));
        Assert.Equal((3, 1, 0), (OfflineAccessPolicy.DaysRemaining(now.AddDays(2.1), now), OfflineAccessPolicy.DaysRemaining(now.AddHours(1), now), OfflineAccessPolicy.DaysRemaining(now, now)));
    }

    [Fact]
    public void DownloadProgressReachesItsPhaseMaximumOnlyWhenComplete()
    {
        // 999 of 1000 must give 84, so 85 means the phase is complete. Overshoot is clamped to 85,
        // and a zero total gives 0 instead of dividing by zero.
        Assert.Equal((0, 84, 85, 85, 0), (DownloadProgress.CalculatePercent(0, 1000), DownloadProgress.CalculatePercent(999, 1000),
            DownloadProgress.CalculatePercent(1000, 1000), DownloadProgress.CalculatePercent(5000, 1000), DownloadProgress.CalculatePercent(5, 0)));
    }

    [Fact]
    public void TheWindowsRunCommandQuotesThePathAndRefusesBadOnes()
    {
        // Quoting keeps a path with spaces whole. A path that contains a quote, or only
        // whitespace, is refused. The --startup flag may sit anywhere in the arguments but must
        // match case exactly.
        Assert.Equal("\"C:\\Apps\\VDS Hub.exe\" --startup", WindowsStartup.GetCommand(true, "C:\\Apps\\VDS Hub.exe"));
        Assert.Null(WindowsStartup.GetCommand(false, null));
        Assert.Throws<ArgumentException>(() => WindowsStartup.GetCommand(true, "C:\\a\"b.exe"));
        Assert.Throws<ArgumentException>(() => WindowsStartup.GetCommand(true, " "));
        Assert.True(WindowsStartup.IsStartupLaunch(["x", "--startup"]));
        Assert.False(WindowsStartup.IsStartupLaunch(["--STARTUP"]));
    }

    [Fact]
    public void SettingsHaveDefaultsSurviveMalformedFilesAndRollBackAFailedLibraryChange()
    {
        var folder = Api.TempDir();
        File.WriteAllText(Path.Combine(folder, "launcher-settings.json"), "{ not json");
        File.WriteAllText(Path.Combine(folder, "auth.json"), "{\"offlineAccess\": null}");
        var settings = new SettingsManager(folder);
        Assert.True(settings.Global.AutoStartOnBoot);
        Assert.Equal([settings.Global.DefaultLibraryPath], settings.Global.LibraryPaths);
        Assert.Empty(settings.Auth.OfflineAccess);
        Assert.Equal(Path.Combine(settings.Global.DefaultLibraryPath, "weldarel"), settings.GetGameInstallDir("weldarel"));

        // A directory at the temporary file's path makes the save fail, and both the library list
        // and the game setting must roll back.
        Directory.CreateDirectory(Path.Combine(folder, "launcher-settings.json.tmp"));
        Assert.ThrowsAny<Exception>(() => settings.SetGameLibrary("weldarel", "/games/new"));
        Assert.DoesNotContain("/games/new", settings.Global.LibraryPaths);
        Assert.Null(settings.GetGameSettings("weldarel").LibraryPath);

        Directory.Delete(Path.Combine(folder, "launcher-settings.json.tmp"));
        // The branch unlock made before the save must reach disk together with the library change.
        settings.GetGameSettings("weldarel").UnlockBranch("beta");
        settings.SetGameLibrary("weldarel", "/games/new");
        var reloaded = new SettingsManager(folder);
        Assert.Equal("/games/new", reloaded.GetGameSettings("weldarel").LibraryPath);
        Assert.True(reloaded.GetGameSettings("weldarel").IsBranchUnlocked("beta"));
        Assert.Contains("/games/new", reloaded.Global.LibraryPaths);
    }
}
