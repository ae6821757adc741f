using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace EvroBex.UI.Views
{
    public partial class PlaybookView : UserControl
    {
        public PlaybookView()
        {
            // Loads the XAML markup; named controls exist only after this call.
            InitializeComponent();
        }
    }
}
