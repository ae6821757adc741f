/*
 * Avalonia window code-behind whose constructor only loads the window's XAML-defined layout
 * through AvaloniaXamlLoader.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace EvroBex.UI.Views
{
    public partial class GrantSplashtopPermissionsWindow : Window
    {
        public GrantSplashtopPermissionsWindow()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
