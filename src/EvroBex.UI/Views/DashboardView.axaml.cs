/*
 * Avalonia view that loads its XAML markup on construction and reports a fixed 520 content height
 * through IHeightProvider.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using EvroBex.UI.Controls;

namespace EvroBex.UI.Views;

public partial class DashboardView : UserControl, IHeightProvider
{
    public DashboardView()
    {
        this.InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public double ContentHeight => 520.0;
}
