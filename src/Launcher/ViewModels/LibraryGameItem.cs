/*
 * Holds one library entry, a product on a branch, for display in the library list. Only StatusText
 * raises PropertyChanged; the identity and icon properties notify nothing when changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Media;
using WeldaRel.Launcher.Services;

namespace WeldaRel.Launcher.ViewModels;

public class LibraryGameItem : INotifyPropertyChanged
{
    public string ProductId { get; set; } = "";
    public string BranchId { get; set; } = "public";
    /// <summary>
    /// Recomputed on every read from ProductId and BranchId, which defaults to "public".
    /// </summary>
    public string Key => LauncherService.GetLibraryKey(ProductId, BranchId);
    public string DisplayName { get; set; } = "";
    public string FullName { get; set; } = "";
    public string Category { get; set; } = "";
    public string IconEmoji { get; set; } = "📦";
    public string IconBackground { get; set; } = "#6366f1";
    public StreamGeometry? IconGeometry { get; set; }
    public bool HasVectorIcon => IconGeometry != null;

    private string _statusText = "";
    public string StatusText
    {
        get => _statusText;
        set { if (_statusText != value) { _statusText = value; PropertyChanged?.Invoke(this, new(nameof(StatusText))); } }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
