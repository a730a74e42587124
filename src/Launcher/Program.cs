using System;
using Avalonia;
using WeldaRel.Launcher.Services;

namespace WeldaRel.Launcher;

class Program
{
    /// <summary>
    /// True when VDSHub was started automatically by Windows at login.
    /// Read by App.axaml.cs to decide whether to show the main window.
    /// </summary>
    public static bool IsStartupLaunch { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        IsStartupLaunch = WindowsStartup.IsStartupLaunch(args);

        // ── vds-pro:// Deep Link — headless play flow ──────────────────
        // When spawned by the OS with vds-pro://play?..., we launch the
        // game directly, hand off the session, and exit — without ever
        // starting Avalonia. This avoids a second taskbar entry and a
        // window flash for users who click "Play" on a website.
        var playReq = DeepLink.TryParse(args);
        if (playReq != null)
        {
            try
            {
                var svc = new LauncherService(null, null, null);
                svc.SetCurrentProduct(playReq.ProductId, null);
                // The handoff wait runs only after a successful launch; Main is synchronous, so it
                // blocks here until the wait finishes.
                if (svc.LaunchGame(playReq.ToGameArgs()))
                    svc.WaitForSessionHandoffAsync().GetAwaiter().GetResult();
            }
            catch { /* swallow — we're a headless side-path */ }
            // Returns before the single-instance mutex is taken, so a play link works even while
            // another copy is open, and any failure ends quietly.
            return;
        }

        // Single instance: only one VDSHub can run at a time
        using var mutex = new System.Threading.Mutex(true, "WeldaRel.VDSHub.SingleInstance", out bool isNew);
        // A second copy exits silently without signalling the first.
        if (!isNew) return; // Another instance is already running

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
