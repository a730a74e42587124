/*
 * Edits the launcher-wide settings (startup on boot, auto-launch on boot, library paths) and shows
 * account and licence state. The constructor copies the stored global settings into fields and
 * starts loading the user profile without awaiting, so the account fields fill in later through
 * change notifications. AutoStartOnBoot and AutoLaunchVdsOnBoot are linked so that auto-launch
 * never stays on without auto-start. Save writes the fields back and, when any step throws,
 * restores the previous values and startup registration.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using WeldaRel.Launcher.Services;

namespace WeldaRel.Launcher.ViewModels
{
    public class SettingsViewModel : INotifyPropertyChanged
    {
        private readonly LauncherService _launcher;
        private readonly SettingsManager _settings;
        private bool _isLoggedIn;
        private string _userEmail = "";
        private string _subscriptionStatus = "";
        private bool _autoStartOnBoot;
        private bool _autoLaunchVdsOnBoot;
        public event PropertyChangedEventHandler PropertyChanged;

        public string StartupError { get; private set; } = "";

        public SettingsViewModel(LauncherService launcher)
        {
            _launcher = launcher;
            _settings = launcher.Settings;
            LibraryPaths = new ObservableCollection<string>(_settings.Global.LibraryPaths);
            _autoStartOnBoot = _settings.Global.AutoStartOnBoot;
            // An auto-launch flag stored without auto-start is loaded as off.
            _autoLaunchVdsOnBoot = _autoStartOnBoot && _settings.Global.AutoLaunchVdsOnBoot;
            _ = LoadUserDataAsync();
        }

        public bool IsMachineActivated => _launcher.IsMachineActivated;
        /// <summary>
        /// An activated machine's account cannot be changed from settings.
        /// </summary>
        public bool CanChangeAccount => !IsMachineActivated;
        public string MachineLicenceSummary
        {
            get
            {
                // Empty when the machine is not activated or the stored end date does not parse;
                // otherwise shows the day, the full month name and a four-digit year.
                if (!IsMachineActivated || !DateTime.TryParse(_launcher.MachineLicenceEndsAt, out var endsAt)) return "";
                return $"This PC is licensed until {endsAt:dd MMMM yyyy}.";
            }
        }
        public string LauncherVersion => "v" + LauncherService.CurrentVersion;
        public ObservableCollection<string> LibraryPaths { get; }

        public bool IsLoggedIn
        {
            get => _isLoggedIn;
            set => SetProperty(ref _isLoggedIn, value);
        }

        public string UserEmail
        {
            get => _userEmail;
            set => SetProperty(ref _userEmail, value);
        }

        public string SubscriptionStatus
        {
            get => _subscriptionStatus;
            set => SetProperty(ref _subscriptionStatus, value);
        }

        /// <summary>
        /// Startup registration is offered only on Windows; Save skips the OS change elsewhere.
        /// </summary>
        public bool SupportsStartup => OperatingSystem.IsWindows();
        public bool IsMacOS => OperatingSystem.IsMacOS();

        private string _statusMessage = "";
        public string StatusMessage
        {
            get => _statusMessage;
            private set { if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatusMessage)); }
        }
        public bool HasStatusMessage => !string.IsNullOrEmpty(StatusMessage);

        private bool _isBusy;
        /// <summary>
        /// _isBusy is set directly rather than through SetProperty, so LoginAsync raises this
        /// property by hand.
        /// </summary>
        public bool IsNotBusy => !_isBusy;

        public bool AutoStartOnBoot
        {
            get => _autoStartOnBoot;
            set
            {
                // Turning auto-start off also clears auto-launch; the nested set passes false, so
                // it never turns auto-start back on.
                if (SetProperty(ref _autoStartOnBoot, value) && !value)
                    AutoLaunchVdsOnBoot = false;
            }
        }

        public bool AutoLaunchVdsOnBoot
        {
            get => _autoLaunchVdsOnBoot;
            // Turning auto-launch on forces auto-start on; the nested set passes true, so it does
            // not clear auto-launch again.
            set { if (SetProperty(ref _autoLaunchVdsOnBoot, value) && value) AutoStartOnBoot = true; }
        }

        private async Task LoadUserDataAsync()
        {
            var profile = await _launcher.GetUserProfileAsync();
            // Tries three sources in order: a fetched profile, then offline access, and finally
            // just whether tokens are stored. The last case leaves the email and subscription text
            // as they were.
            if (profile != null)
            {
                IsLoggedIn = true;
                UserEmail = profile.Email ?? "";
                SubscriptionStatus = GetSubscriptionDisplay(profile.Capabilities);
            }
            else if (_launcher.HasOfflineAccess)
            {
                IsLoggedIn = true;
                UserEmail = _launcher.LastKnownEmail ?? "Offline mode";
                // The value passed as null to GetOfflineDaysRemaining goes straight to the
                // launcher.
                SubscriptionStatus = $"Offline access - {_launcher.GetOfflineDaysRemaining(null)} days left";
            }
            else
            {
                IsLoggedIn = _launcher.HasStoredTokens;
            }
        }

        private static string GetSubscriptionDisplay(WeldaRel.Core.VDSCapabilities caps)
        {
            if (caps == null) return "";
            // Looks up targetProduct, or "weldarel" when that is null. With no entry it falls back
            // to canAccessProduct.
            var sub = caps.productSubscriptions?
                .GetValueOrDefault(caps.targetProduct ?? "weldarel");
            // Maps the status to display text: a trial with zero or fewer days left reads "Trial
            // Expired", and an unrecognised status is shown as it is.
            if (sub == null) return caps.canAccessProduct ? "✓ Active" : "";
            return sub.status switch
            {
                "active" => "✓ Active Subscription",
                "trial" => sub.trialDaysLeft > 0 ? $"Trial - {sub.trialDaysLeft} days left" : "Trial Expired",
                "cancelled" => "Subscription Cancelled",
                _ => sub.status ?? ""
            };
        }

        public void AddLibraryPath(string path)
        {
            // Uses default string equality, so paths differing only in letter case are both added.
            if (!LibraryPaths.Contains(path))
                LibraryPaths.Add(path);
        }

        public async Task LoginAsync()
        {
            _isBusy = true;
            OnPropertyChanged(nameof(IsNotBusy));
            // Sign-in continues in the browser; this message stays until the attempt ends and is
            // cleared in finally.
            StatusMessage = "Finish signing in with your browser…";
            try
            {
                await _launcher.LoginAsync();
                await LoadUserDataAsync();
            }
            catch (Exception)
            {
                // Failures surface through StartupError, not StatusMessage, which finally clears.
                StartupError = "Sign-in could not be completed. Please try again.";
                OnPropertyChanged(nameof(StartupError));
            }
            finally
            {
                _isBusy = false;
                OnPropertyChanged(nameof(IsNotBusy));
                StatusMessage = "";
            }
        }

        public void Logout()
        {
            // Resets only the displayed account fields here; the launcher handles the sign-out
            // itself.
            _launcher.Logout();
            IsLoggedIn = false;
            UserEmail = "";
            SubscriptionStatus = "";
        }

        public bool Save()
        {
            // Snapshots the stored values so a failure at any later step, including SaveGlobal,
            // can restore them.
            bool previousConfigured = _settings.Global.WindowsStartupConfigured;
            bool startupChanged = false;
            bool previousAutoStart = _settings.Global.AutoStartOnBoot;
            bool previousAutoLaunch = _settings.Global.AutoLaunchVdsOnBoot;
            var previousPaths = _settings.Global.LibraryPaths;
            try
            {
                if (SupportsStartup)
                {
                    // The OS startup registration is changed first; startupChanged records that it
                    // must be undone if a later step throws.
                    WindowsStartup.SetEnabled(_autoStartOnBoot);
                    startupChanged = true;
                }
                // Records whether this platform applied the startup setting.
                _settings.Global.WindowsStartupConfigured = SupportsStartup;
                _settings.Global.AutoStartOnBoot = _autoStartOnBoot;
                _settings.Global.AutoLaunchVdsOnBoot = _autoLaunchVdsOnBoot;
                _settings.Global.LibraryPaths = LibraryPaths.ToList();
                _settings.SaveGlobal();
                StartupError = "";
                OnPropertyChanged(nameof(StartupError));
                return true;
            }
            catch (Exception)
            {
                _settings.Global.WindowsStartupConfigured = previousConfigured;
                if (startupChanged)
                {
                    // Rollback errors are swallowed so the original failure still produces the
                    // message below.
                    try { WindowsStartup.SetEnabled(previousAutoStart); } catch { }
                }
                _settings.Global.AutoStartOnBoot = previousAutoStart;
                _settings.Global.AutoLaunchVdsOnBoot = previousAutoLaunch;
                // Restores the original list reference taken before the save.
                _settings.Global.LibraryPaths = previousPaths;
                StartupError = "Could not save settings. Check access to your settings folder and try again.";
                OnPropertyChanged(nameof(StartupError));
                return false;
            }
        }

        /// <summary>
        /// Stores the value and raises a change for the calling property, returning false without
        /// notifying when it is equal to the current value.
        /// </summary>
        private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }

        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
