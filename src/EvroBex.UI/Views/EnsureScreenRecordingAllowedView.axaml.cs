using Avalonia.Controls;

namespace EvroBex.UI.Views;

/// <summary>Asks for the Screen Recording permission (DataContext: EnsurePermissionsAllowedViewModel)</summary>
public partial class EnsureScreenRecordingAllowedView : Window
{
    public EnsureScreenRecordingAllowedView()
    {
        InitializeComponent();
    }
}
