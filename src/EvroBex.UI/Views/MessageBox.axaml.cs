using Avalonia.Controls;

namespace EvroBex.UI.Views;

/// <summary>A popup message from the service with an OK button (DataContext: MessageBoxViewModel)</summary>
public partial class MessageBox : Window
{
    public MessageBox()
    {
        InitializeComponent();
    }
}
