using Avalonia.Controls;

namespace EvroBex.UI.Views;

/// <summary>The wrong-setup page (DataContext: RegistrationViewModel)</summary>
public partial class RegistrationView : UserControl, IHeightProvider
{
    public RegistrationView()
    {
        InitializeComponent();
    }

    public double ContentHeight => Height;
}
