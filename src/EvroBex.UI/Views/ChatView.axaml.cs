/*
 * Loads the chat panel, keeps its scroll view at the bottom as content grows, sends the view
 * model's message on Enter, and reports its height.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using EvroBex.UI.ViewModels;
using System.Threading.Tasks;
using Avalonia.Threading;
using Avalonia.Interactivity;

namespace EvroBex.UI.Views
{
    public partial class ChatView : UserControl, IHeightProvider
    {
        public ChatView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each change in the scroll view's extent waits 300 ms, then scrolls to the largest
        /// vertical offset.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
            ScrollViewer chatScroll = this.FindControl<ScrollViewer>("chatScroll");
            chatScroll.PropertyChanged += (sender, args) =>
            {
                if (args.Property.Name == nameof(chatScroll.Extent))
                {
                    Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        await Task.Delay(300);
                        chatScroll.Offset = new Avalonia.Vector(0.0, double.MaxValue);
                    });
                }
            };
        }

        public void NewMessageKeyPressed(object sender, KeyEventArgs args)
        {
            if (args.Key != Key.Enter)
                return;

            (this.DataContext as ChatViewModel)?.SendMessage();
            // Only Enter gets here, so other keys pass through.
            args.Handled = true;
        }

        public double ContentHeight
        {
            // Returns the explicit Height, which stays NaN unless set.
            get { return this.Height; }
        }
   }
}
