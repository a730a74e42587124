using System;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.VisualTree;
using WeldaRel.Launcher.ViewModels;

namespace WeldaRel.Launcher.Views;

/// In-app Store — a catalog of simulators. Clicking a game raises GameSelected with that game.
public partial class StoreView : UserControl
{
    public event Action<StoreGameItem>? GameSelected;

    public StoreView()
    {
        InitializeComponent();
    }

    private async void OnRetryClick(object? sender, RoutedEventArgs e)
    {
        // Does nothing when DataContext is not a StoreViewModel.
        if (DataContext is StoreViewModel vm) await vm.LoadCatalogAsync();
    }

    private void OnGameClick(object? sender, RoutedEventArgs e)
    {
        // Each card button's DataContext is its StoreGameItem from the item template; any other
        // sender is ignored.
        if (sender is Button b && b.DataContext is StoreGameItem item) GameSelected?.Invoke(item);
    }
}
