/*
 * Code-behind for a properties dialog that passes button clicks, tab changes and a folder pick to
 * the PropertiesViewModel in its DataContext, and updates named controls with the results.
 * Versions load when the window opens and again from either refresh button. The dialog closes with
 * true only after Save succeeds and with false on cancel, and it refuses to close while
 * verification runs.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using WeldaRel.Launcher.ViewModels;

namespace WeldaRel.Launcher.Views;

public partial class PropertiesWindow : Window
{
    /// <summary>
    /// This is null when the DataContext is unset or of another type. The handlers below use it
    /// with the null-forgiving operator, so a PropertiesViewModel must be set before the window
    /// opens.
    /// </summary>
    private PropertiesViewModel? ViewModel => DataContext as PropertiesViewModel;

    public PropertiesWindow()
    {
        InitializeComponent();
        Opened += async (_, _) => await ViewModel!.LoadVersionsAsync();
        Closing += (_, e) =>
        {
            // Prevent the window from being closed while verification is running
            if (DataContext is PropertiesViewModel vm && vm.IsVerifying)
                e.Cancel = true;
        };
    }

    private async void OnRefreshVersionsClick(object? sender, RoutedEventArgs e)
    {
        await ViewModel!.LoadVersionsAsync();
    }

    private async void OnRefreshReleasesClick(object? sender, RoutedEventArgs e)
    {
        await ViewModel!.LoadVersionsAsync();
    }

    private void OnTabSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores the change until all three tab panels have been assigned.
        if (GeneralTab == null || UpdatesTab == null || LocalFilesTab == null)
            return;

        // Index 0 shows General, 1 shows Updates and 2 shows Local Files. Any other index, such as
        // -1 with nothing selected, hides all three.
        int index = TabList.SelectedIndex;
        GeneralTab.IsVisible = index == 0;
        UpdatesTab.IsVisible = index == 1;
        LocalFilesTab.IsVisible = index == 2;
    }

    private void OnUnlockBetaClick(object? sender, RoutedEventArgs e)
    {
        // An already unlocked beta branch needs no code, so the overlay stays hidden.
        if (ViewModel!.IsBetaUnlocked) return;
        BetaPasswordBox.Text = string.Empty;
        BetaErrorText.Text = string.Empty;
        BetaUnlockOverlay.IsVisible = true;
    }

    private void OnBetaUnlockCancelClick(object? sender, RoutedEventArgs e)
    {
        BetaUnlockOverlay.IsVisible = false;
    }

    private async void OnBetaUnlockConfirmClick(object? sender, RoutedEventArgs e)
    {
        var entered = BetaPasswordBox.Text?.Trim();
        // Empty or whitespace-only input is ignored with no error message.
        if (string.IsNullOrEmpty(entered)) return;

        var unlocked = await ViewModel!.UnlockBranchAsync("beta", entered);
        if (unlocked)
        {
            BetaUnlockOverlay.IsVisible = false;
        }
        else
        {
            // On rejection the field is cleared and the overlay stays open for another try.
            BetaPasswordBox.Text = string.Empty;
            BetaErrorText.Text = "That access code was not accepted. Please try again.";
        }
    }

    private async void OnMoveInstallClick(object? sender, RoutedEventArgs e)
    {
        var result = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select New Install Location",
            AllowMultiple = false
        });

        // An empty result, as when no folder is chosen, leaves the install location unchanged.
        if (result.Count > 0)
        {
            var path = result[0].Path.LocalPath;
            ViewModel!.SetInstallLocation(path);
        }
    }

    private async void OnVerifyClick(object? sender, RoutedEventArgs e)
    {
        await ViewModel!.VerifyFilesAsync();
    }

    private async void OnRepairClick(object? sender, RoutedEventArgs e)
    {
        await ViewModel!.RepairFilesAsync();
    }

    private void OnBrowseFilesClick(object? sender, RoutedEventArgs e)
    {
        ViewModel!.BrowseLocalFiles();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }

    private void OnOkClick(object? sender, RoutedEventArgs e)
    {
        // If Save reports failure, the dialog stays open.
        if (ViewModel!.Save())
            Close(true);
    }
}
