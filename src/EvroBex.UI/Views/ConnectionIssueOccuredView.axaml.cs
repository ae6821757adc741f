using Avalonia.Controls;

namespace EvroBex.UI.Views;

/// <summary>Retry or cancel after a connection problem (DataContext: ConnectionIssueOccuredViewModel)</summary>
public partial class ConnectionIssueOccuredView : Window
{
    public ConnectionIssueOccuredView()
    {
        InitializeComponent();
    }
}
