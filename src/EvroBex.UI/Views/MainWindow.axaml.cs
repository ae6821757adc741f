/*
 * Provides the main application window, which ApplicationState shows and hides. Closing the window
 * hides it instead of destroying it, and the window stays put while the state is Setup. Showing
 * the window centres it on the primary screen and keeps it on top for half a second. Its height
 * follows the content height reported by the hosted view, pressing anywhere drags it, and Alt or
 * Shift with S requests a screenshot.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using EvroBex.UI.Services;
using EvroBex.UI.Core;
using EvroBex.UI.ViewModels;

namespace EvroBex.UI.Views
{
    public partial class MainWindow : Window
    {
        private readonly IScreenshotService _screenshotService;
        private readonly ApplicationState _applicationState;


        /// <summary>
        /// Used on its own, as by the XAML loader, the services stay null; the null checks in the
        /// handlers cover that case.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            Focusable = true;
            Closing += OnClosing;
            KeyUp += InputElement_OnKeyUp;
        }

        public MainWindow(MainWindowViewModel mainWindowViewModel, IScreenshotService screenshotService, ApplicationState applicationState) : this()
        {
            _screenshotService = screenshotService;
            _applicationState = applicationState;

            DataContext = mainWindowViewModel;

            _applicationState.PropertyChanged += ApplicationStateOnPropertyChanged;
        }

        public override void Show()
        {
            base.Show();
            this.Activate();
            this.Focus();
            Topmost = true;

            // Screen bounds are in device pixels, so the window size is multiplied by the screen
            // scaling. For example, a centre at X 1280 with width 400 and scaling 2 gives X = 1280
            // - 400 = 880.
            var screen = Screens.Primary ?? Screens.ScreenFromWindow(this);
            if (screen != null)
            {
                var point = screen.Bounds.Center;
                Position = new PixelPoint(point.X - (int)(this.Bounds.Width * screen.Scaling / 2), point.Y - (int)(this.Height * screen.Scaling / 2));
            }
            // Topmost is set only briefly to bring the window forward, then cleared on the UI
            // thread so other windows can cover it again.
            Task.Factory.StartNew(async () =>
            {
                await Task.Delay(500);
                await Dispatcher.UIThread.InvokeAsync(() => { Topmost = false; });
            });
        }

        private void ApplicationStateOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ApplicationState.MainWindowVisible))
            {
                MainWindowVisibleChanged();
            }
        }

        private void MainWindowVisibleChanged()
        {
            // The property change may arrive off the UI thread, so the show or hide is dispatched.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_applicationState?.MainWindowVisible == true)
                {
                    Show();
                }
                else
                {
                    Hide();
                }
            });
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Every close request is cancelled, so the window object survives to be shown again.
            e.Cancel = true;
            if (_applicationState == null)
            {
                return;
            }

            // During Setup, closing does nothing and the window stays visible.
            if (_applicationState.MainWindowState == MainWindowState.Setup)
            {
                return;
            }

            _applicationState.MainWindowVisible = false;
            this.Hide();
        }
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
            PointerPressed += OnPointerPressed;
        }

        private void AdjustSize()
        {
            // Falls back to 1000 when the first logical child of contentControl is not an
            // IHeightProvider; 30 is added, so a ContentHeight of 420 gives a Height of 450.
            var inner = this.FindControl<ContentControl>("contentControl").GetLogicalChildren().FirstOrDefault() as UserControl;

            var height = (inner as IHeightProvider)?.ContentHeight ?? 1000d;
            Height = height + 30;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Recomputed on each measure pass so that swapped content resizes the window.
            AdjustSize();
            return base.MeasureOverride(availableSize);
        }

        private void OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }


        private void InputElement_OnKeyUp(object sender, KeyEventArgs e)
        {
            // Either Alt or Shift is enough; S alone is ignored.
            if (!e.KeyModifiers.HasFlag(KeyModifiers.Alt) && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                return;
            }

            if (e.Key == Key.S && _screenshotService != null)
            {
                _screenshotService.GetScreenshot();
            }
        }
    }
}
