/*
 * Code-behind for a settings window that shows one panel per selected tab, forwards folder-picker
 * results and login actions to its view model, and closes with true only after a successful save
 * or with false on cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using WeldaRel.Launcher.ViewModels;

namespace WeldaRel.Launcher.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Every handler relies on DataContext already being a SettingsViewModel; otherwise the cast
    /// throws.
    /// </summary>
    private SettingsViewModel ViewModel => (SettingsViewModel)DataContext!;

    public SettingsWindow()
    {
        InitializeComponent();
    }

    private void OnTabSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Skips toggling while any panel field is still null.
        if (DownloadsTab == null || InterfaceTab == null || AccountTab == null)
            return;
        // Index 0, 1 or 2 shows exactly one panel; any other index, such as -1, hides all three.
        var selected = TabList.SelectedIndex;
        DownloadsTab.IsVisible = selected == 0;
        InterfaceTab.IsVisible = selected == 1;
        AccountTab.IsVisible = selected == 2;
    }

    private async void OnAddLibraryClick(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Library Folder",
            AllowMultiple = false
        });
        // An empty result means the picker was dismissed, so no path is added.
        if (folders.Count > 0)
        {
            var path = folders[0].Path.LocalPath;
            ViewModel.AddLibraryPath(path);
        }
    }

    private async void OnLoginClick(object? sender, RoutedEventArgs e)
    {
        await ViewModel.LoginAsync();
    }

    private void OnLogoutClick(object? sender, RoutedEventArgs e)
    {
        ViewModel.Logout();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }

    private void OnOkClick(object? sender, RoutedEventArgs e)
    {
        // When Save returns false the window stays open.
        if (ViewModel.Save())
            Close(true);
    }
}
