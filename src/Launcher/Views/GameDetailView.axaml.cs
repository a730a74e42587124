/*
 * Avalonia control code-behind; its constructor only builds the XAML-declared layout.
 */
using Avalonia.Controls;
using Avalonia.Input;
using WeldaRel.Launcher.ViewModels;

namespace WeldaRel.Launcher.Views
{
    public partial class GameDetailView : UserControl
    {
        public GameDetailView()
        {
            // Controls declared in the markup exist only after this call.
            InitializeComponent();
        }
    }
}
