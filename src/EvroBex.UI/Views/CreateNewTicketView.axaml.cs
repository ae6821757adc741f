using Avalonia.Controls;

namespace EvroBex.UI.Views;

/// <summary>The request-help page (DataContext: CreateNewTicketViewModel)</summary>
public partial class CreateNewTicketView : UserControl, IHeightProvider
{
    public CreateNewTicketView()
    {
        InitializeComponent();
    }

    public double ContentHeight => Height;
}
