/*
 * Holds the editable per-game properties: the selected game version (branch), a pinned release,
 * auto-update, launch options, install location, and file verification and repair. The constructor
 * seeds every choice from the LauncherService, using a one-entry placeholder branch list.
 * LoadVersionsAsync then replaces that list with the allowed branches and chains into
 * LoadReleasesAsync, which fills the release list for the selected branch. Both loaders stamp each
 * call with a request counter and drop results from calls that a newer one has superseded. Release
 * picks are remembered per branch in _draftReleases, and Save writes the current draft back to the
 * launcher only while CanSave holds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using WeldaRel.Launcher.Services;

namespace WeldaRel.Launcher.ViewModels
{
    public class PropertiesViewModel : INotifyPropertyChanged
    {
        private readonly LauncherService _launcher;
        /// <summary>
        /// The library key and product id are captured at construction; CanSave compares them with
        /// the launcher's current values, so saving is refused once the launcher has moved to
        /// another entry.
        /// </summary>
        private readonly string _productId, _libraryKey, _entryBranch, _title;
        private string _launchOptions = "";
        private string _selectedBranch = "public";
        private bool _autoUpdate;
        private string _verifyStatus = "";
        private bool _isVerifying;
        private bool _canRepair;
        /// <summary>
        /// Placeholder list used until LoadVersionsAsync replaces it with the branches the account
        /// may use.
        /// </summary>
        private List<GameVersionChoice> _availableBranches =
            new() { new GameVersionChoice { BranchId = "public", Name = "Standard" } };
        private GameVersionChoice _selectedVersion;
        private bool _isLoadingVersions;
        private string _versionsStatus = "";
        private List<GameReleaseChoice> _availableReleases =
            new() { new GameReleaseChoice() };
        private GameReleaseChoice _selectedRelease = new();
        private string _releasesStatus = "";
        private bool _isLoadingReleases;
        private bool _branchAvailable = true;
        private bool _hasLoadedVersions;
        private bool _releaseHistoryLoaded;
        /// <summary>
        /// Incremented at the start of every LoadReleasesAsync call; a call whose id no longer
        /// matches has been superseded and must not touch shared state.
        /// </summary>
        private int _releaseRequestId;
        private int _versionsRequestId;
        /// <summary>
        /// Maps a branch id to the release version chosen for it, so switching branches and back
        /// restores the earlier pick instead of losing it.
        /// </summary>
        private readonly Dictionary<string, string> _draftReleases = new();

        public event PropertyChangedEventHandler PropertyChanged;

        public PropertiesViewModel(LauncherService launcher, string productId, string title = null)
        {
            _launcher = launcher;
            _productId = productId;
            _libraryKey = launcher.CurrentLibraryKey;
            _entryBranch = launcher.Branch;
            _title = title ?? productId;
            _launchOptions = launcher.LaunchOptions;
            _autoUpdate = launcher.AutoUpdate;
            _selectedBranch = _launcher.Branch;
            // Matches against the placeholder list, so this is null unless the launcher's branch
            // is "public".
            _selectedVersion = _availableBranches.FirstOrDefault(version => version.BranchId == _selectedBranch);
            _draftReleases[_selectedBranch] = launcher.PinnedVersion;
            // Runs after _autoUpdate is loaded: when the pinned release is not the latest, the
            // SelectedRelease setter turns AutoUpdate off.
            SetReleaseChoices(new List<GameReleaseChoice>(), launcher.PinnedVersion);
        }

        public string WindowTitle => _title + " — Properties";
        public string ProductTitle => _title;

        public List<GameVersionChoice> AvailableBranches => _availableBranches;
        public bool IsLoadingVersions
        {
            get => _isLoadingVersions;
            private set { if (SetProperty(ref _isLoadingVersions, value)) OnPropertyChanged(nameof(CanSave)); }
        }
        public string VersionsStatus
        {
            get => _versionsStatus;
            private set => SetProperty(ref _versionsStatus, value);
        }
        public List<GameReleaseChoice> AvailableReleases => _availableReleases;
        public string ReleasesStatus
        {
            get => _releasesStatus;
            private set => SetProperty(ref _releasesStatus, value);
        }
        public bool IsLoadingReleases
        {
            get => _isLoadingReleases;
            private set
            {
                if (!SetProperty(ref _isLoadingReleases, value)) return;
                NotifyReleaseAvailability();
            }
        }
        /// <summary>
        /// Release choice needs a usable branch and a fetched history, and is blocked while a fetch
        /// runs.
        /// </summary>
        public bool CanChooseRelease => _branchAvailable && _releaseHistoryLoaded && !IsLoadingReleases;

        public bool CanAutoUpdate => _branchAvailable && _selectedRelease.IsLatest;
        /// <summary>
        /// Saving is blocked while any load or verification runs, while the branch is unavailable,
        /// or when the launcher no longer points at this library entry and product.
        /// </summary>
        public bool CanSave => _branchAvailable &&
            !IsLoadingVersions && !IsLoadingReleases && !IsVerifying &&
            _launcher.CurrentLibraryKey == _libraryKey &&
            _launcher.CurrentProductId == _productId;
        public GameReleaseChoice SelectedRelease
        {
            get => _selectedRelease;
            set
            {
                // A null assignment is ignored, so replacing AvailableReleases cannot clear the
                // selection or its stored draft.
                if (value == null || !SetProperty(ref _selectedRelease, value)) return;
                _draftReleases[SelectedBranch] = value.Version;
                if (!value.IsLatest) AutoUpdate = false;
                OnPropertyChanged(nameof(CanAutoUpdate));
            }
        }

        public GameVersionChoice SelectedVersion
        {
            get => _selectedVersion;
            set
            {
                // Only a non-null version changes the branch. The SelectedBranch setter assigns
                // the same object back, so SetProperty returns false and the two setters do not
                // loop.
                if (SetProperty(ref _selectedVersion, value) && value != null)
                    SelectedBranch = value.BranchId;
            }
        }

        public async Task LoadVersionsAsync()
        {
            // Taking the id before the await lets a later call invalidate this one, for example
            // when an unlock reloads versions mid-request.
            int requestId = ++_versionsRequestId;
            IsLoadingVersions = true;
            VersionsStatus = "Loading allowed game versions…";
            try
            {
                var versions = await _launcher.GetAvailableVersionsAsync(_productId);
                if (requestId != _versionsRequestId) return;
                // A library key that differs from the product id marks a client entry. Such an
                // entry keeps only its own branch; other entries keep every branch except those
                // starting with "client-".
                bool isClientEntry = _libraryKey != _productId;
                _availableBranches = versions
                    .Where(version => isClientEntry
                        ? version.BranchId == _entryBranch
                        : !version.BranchId.StartsWith("client-", StringComparison.Ordinal))
                    .ToList();
                // Only a non-client entry falls back to "public", so a client entry can end up
                // with an empty list and an unavailable branch.
                if (_availableBranches.Count == 0 && !isClientEntry)
                    _availableBranches.Add(new GameVersionChoice { BranchId = "public", Name = "Standard" });
                OnPropertyChanged(nameof(AvailableBranches));
                _branchAvailable = _availableBranches.Any(version => version.BranchId == SelectedBranch);
                VersionsStatus = _branchAvailable
                    ? "Switching versions replaces the installed game when you apply its update."
                    : "This game version is no longer available to your account. Refresh access or choose an allowed version.";
                // When the branch is missing this yields null, which the setter ignores, so
                // SelectedBranch keeps the saved value while _branchAvailable reports it as
                // unavailable.
                SelectedVersion = _availableBranches.FirstOrDefault(version => version.BranchId == SelectedBranch);
                // From here on, changing SelectedBranch fetches releases instead of only
                // rebuilding the list locally.
                _hasLoadedVersions = true;
                NotifyReleaseAvailability();
                // Awaited inside the try, so IsLoadingVersions stays true until the release
                // history for the branch has also finished loading.
                await LoadReleasesAsync();
            }
            catch
            {
                if (requestId == _versionsRequestId)
                    VersionsStatus = "Could not load allowed versions. Your saved selection is unchanged. Check your connection and retry.";
            }
            finally
            {
                // Only the newest request clears the flag; an older request that finishes late
                // leaves a newer load's indicator showing.
                if (requestId == _versionsRequestId) IsLoadingVersions = false;
            }
        }

        public async Task LoadReleasesAsync()
        {
            int requestId = ++_releaseRequestId;
            // Captured before the await, so a branch switch during the fetch can be detected and
            // its result discarded.
            string branch = SelectedBranch;
            _draftReleases.TryGetValue(branch, out string pinnedVersion);
            _releaseHistoryLoaded = false;
            // Clears the previous branch's releases while loading, yet keeps the branch's draft
            // release selectable and selected.
            SetReleaseChoices(new List<GameReleaseChoice>(), pinnedVersion);
            // No loading state is shown when the branch is unavailable, because no fetch is made.
            IsLoadingReleases = _branchAvailable;
            NotifyReleaseAvailability();
            if (!_branchAvailable)
            {
                ReleasesStatus = "Release history is unavailable because access to this game version has changed. Your saved selection is unchanged.";
                return;
            }
            ReleasesStatus = "Loading available releases…";
            try
            {
                var releases = await _launcher.GetAvailableReleasesAsync(_productId, branch);
                if (requestId != _releaseRequestId || branch != SelectedBranch) return;
                _releaseHistoryLoaded = true;
                SetReleaseChoices(releases, pinnedVersion);
                // Example: the draft is "1.4.2" and the fetched history lacks it. The list becomes
                // the default entry, the non-latest releases, then "1.4.2", which stays selected,
                // and this message explains that.
                ReleasesStatus = pinnedVersion != null && !releases.Any(release => release.Version == pinnedVersion)
                    ? $"Your saved release {pinnedVersion} is currently unavailable. It has been kept selected; choose another release or refresh to retry."
                    : "Choose an older release to roll back. Save changes, then install the selected release from your library.";
            }
            catch
            {
                if (requestId != _releaseRequestId || branch != SelectedBranch) return;
                ReleasesStatus = "Could not load release history. Your saved selection is unchanged. Check your connection and refresh.";
            }
            finally
            {
                if (requestId == _releaseRequestId) IsLoadingReleases = false;
            }
        }

        private void SetReleaseChoices(List<GameReleaseChoice> releases, string pinnedVersion)
        {
            // A default-constructed choice always heads the list; fetched entries marked IsLatest
            // are left out.
            _availableReleases = new List<GameReleaseChoice> { new() };
            _availableReleases.AddRange(releases.Where(release => !release.IsLatest));
            // A non-null pinned version missing from the list is appended, so First below always
            // finds a match for it.
            if (pinnedVersion != null && !_availableReleases.Any(release => release.Version == pinnedVersion))
                _availableReleases.Add(new GameReleaseChoice { Version = pinnedVersion });
            OnPropertyChanged(nameof(AvailableReleases));
            SelectedRelease = _availableReleases.First(release => release.Version == pinnedVersion);
        }

        private void NotifyReleaseAvailability()
        {
            OnPropertyChanged(nameof(CanChooseRelease));
            OnPropertyChanged(nameof(CanAutoUpdate));
            OnPropertyChanged(nameof(CanSave));
        }

        public string InstallPath => _launcher.GameDirectory;
        public string InstallSizeDisplay => GetInstallSize();
        public bool IsBetaUnlocked => _launcher.IsBranchUnlocked("beta");
        public string BetaButtonText => IsBetaUnlocked ? "✓ Unlocked" : "Enter Code...";
        public bool HasVerifyStatus => !string.IsNullOrEmpty(_verifyStatus);

        public string LaunchOptions
        {
            get => _launchOptions;
            set => SetProperty(ref _launchOptions, value);
        }

        public bool AutoUpdate
        {
            get => _autoUpdate;
            // Stored as true only while the selected release is the latest; setting true with an
            // older release selected keeps it false.
            set => SetProperty(ref _autoUpdate, value && _selectedRelease.IsLatest);
        }

        public string SelectedBranch
        {
            get => _selectedBranch;
            set
            {
                if (SetProperty(ref _selectedBranch, value))
                {
                    SelectedVersion = _availableBranches.FirstOrDefault(version => version.BranchId == value);
                    // Before versions are loaded every branch counts as available; afterwards only
                    // a branch present in the allowed list does.
                    _branchAvailable = !_hasLoadedVersions || SelectedVersion != null;
                    // Started without awaiting; the request id and captured branch in
                    // LoadReleasesAsync discard the results if the branch changes again first.
                    if (_hasLoadedVersions) _ = LoadReleasesAsync();
                    else { _draftReleases.TryGetValue(value, out string pinnedVersion); SetReleaseChoices(new(), pinnedVersion); }
                }
            }
        }

        public string VerifyStatus
        {
            get => _verifyStatus;
            set { if (SetProperty(ref _verifyStatus, value)) OnPropertyChanged(nameof(HasVerifyStatus)); }
        }

        public bool IsVerifying
        {
            get => _isVerifying;
            set { if (SetProperty(ref _isVerifying, value)) OnPropertyChanged(nameof(CanSave)); }
        }

        public bool CanRepair
        {
            get => _canRepair;
            set => SetProperty(ref _canRepair, value);
        }

        public async Task<bool> UnlockBranchAsync(string branchId, string password)
        {
            bool result = await _launcher.UnlockBranchAsync(branchId, password);
            if (result)
            {
                // Reloads the branch list so the newly unlocked branch can appear among the
                // choices.
                await LoadVersionsAsync();
                OnPropertyChanged(nameof(IsBetaUnlocked));
                OnPropertyChanged(nameof(BetaButtonText));
            }
            return result;
        }

        public void SetInstallLocation(string path)
        {
            // A failed move is reported through VerifyStatus, and the path and size are re-raised
            // either way so the view shows the actual state.
            try { _launcher.SetInstallLocation(path); }
            catch (Exception ex) { VerifyStatus = "Could not move files: " + ex.Message; }
            OnPropertyChanged(nameof(InstallPath));
            OnPropertyChanged(nameof(InstallSizeDisplay));
        }

        public async Task VerifyFilesAsync()
        {
            // IsVerifying guards both verification and repair, so only one of them runs at a time.
            if (IsVerifying) return;
            IsVerifying = true;
            VerifyStatus = "Verifying...";
            CanRepair = false;
            try
            {
                // Progress<T> delivers reports through the context captured here. Reports arriving
                // after IsVerifying turns false are dropped, so they cannot overwrite the final
                // status.
                var progress = new Progress<string>(message => { if (IsVerifying) VerifyStatus = message; });
                var (ok, stale, size) = await _launcher.VerifyGameFilesAsync((_, message) => ((IProgress<string>)progress).Report(message));
                if (ok) VerifyStatus = "All files verified successfully";
                else
                {
                    // Example: 3 stale files totalling 1536 bytes show as "3 files need repair
                    // (1.5 KB)".
                    VerifyStatus = $"{stale} files need repair ({FormatBytes(size)})";
                    CanRepair = true;
                }
            }
            catch (Exception ex) { VerifyStatus = "Verification failed: " + ex.Message; }
            finally { IsVerifying = false; }
        }

        public async Task RepairFilesAsync()
        {
            if (IsVerifying) return;
            IsVerifying = true;
            CanRepair = false;
            VerifyStatus = "Repairing files…";
            try
            {
                await _launcher.RepairGameFilesAsync();
                // Verifies again without progress reporting; CanRepair then stays true only when
                // files are still stale.
                var (ok, stale, _) = await _launcher.VerifyGameFilesAsync(null);
                CanRepair = !ok;
                VerifyStatus = ok
                    ? "Repair complete. All files verified."
                    : $"{stale} files still need repair. Check your connection and retry.";
            }
            catch (Exception ex)
            {
                VerifyStatus = "Repair failed: " + ex.Message;
                CanRepair = true;
            }
            finally { IsVerifying = false; }
        }

        public void BrowseLocalFiles()
        {
            string dir = _launcher.GameDirectory;
            if (!Directory.Exists(dir)) return;
            // Shell execution is what lets a directory path open in the system file browser
            // instead of being started as a program.
            try { Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true }); }
            catch (Exception ex) { VerifyStatus = "Could not open folder: " + ex.Message; }
        }

        public bool Save()
        {
            if (!CanSave) return false;
            try
            {
                _launcher.SaveGameReleasePreferences(
                    SelectedBranch, LaunchOptions.Trim(), AutoUpdate, _selectedRelease.Version);
                return true;
            }
            catch (Exception ex)
            {
                VerifyStatus = "Could not save: " + ex.Message;
                return false;
            }
        }

        private string GetInstallSize()
        {
            string dir = _launcher.GameDirectory;
            if (!Directory.Exists(dir)) return "Not installed";
            // Recursively sums the size of every file on each read of InstallSizeDisplay; any
            // exception during the walk is shown as "Unknown".
            try { return FormatBytes(Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length)); }
            catch { return "Unknown"; }
        }

        private static string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            int order = 0;
            double size = bytes;
            // Divides by 1024 and stops at GB. Example: 1536 gives "1.5 KB", while five terabytes
            // give "5120.0 GB".
            while (size >= 1024 && order < sizes.Length - 1) { size /= 1024; order++; }
            return $"{size:F1} {sizes[order]}";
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
