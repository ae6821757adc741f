using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using EvroBex.UI.ViewModels;

namespace EvroBex.UI.Views;

/// <summary>
///     The chat notification in the screen's top right corner: shown and hidden as its view model asks, a click opens the chat
/// </summary>
public partial class ChatNotificationView : Window
{
    public ChatNotificationView()
    {
        InitializeComponent();
    }

    public ChatNotificationView(ChatNotificationViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestShow += (_, _) => Dispatcher.UIThread.Post(ShowInCorner);
        viewModel.RequestHide += (_, _) => Dispatcher.UIThread.Post(Hide);
        PointerPressed += (_, _) =>
        {
            Hide();
            viewModel.OnClick();
        };
    }

    private void ShowInCorner()
    {
        Show();
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen != null)
        {
            Position = new PixelPoint(screen.WorkingArea.Right - (int)(Bounds.Width * screen.Scaling) - 20, screen.WorkingArea.Y + 20);
        }
    }
}
