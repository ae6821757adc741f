/*
 * Opens one topmost message window bound to this view model and completes a pending result with
 * "ok" when the Ok command runs. Show is ignored while a window is open, and closing that window
 * re-enables it.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using ReactiveUI;

namespace EvroBex.UI.Views;

public class MessageBoxViewModel : ViewModels.ViewModelBase
{
    private TaskCompletionSource<string> tcs;
    private Window window;

    public static readonly MessageBoxViewModel DesignInstance = new MessageBoxViewModel();

    public string OkTitle { get; set; } = "Ok";
    public string Title { get; set; }
    public string MessageFrom { get; set; } = "Message from Brinefen Demo";
    public string Message { get; set; } = "Stub text n ariglnsfldjghbsd fljbgsdfjglbd jflgbdgdsjfhg bsjdhgjshdfg bjl";

    /// <summary>
    /// Each read of this property builds a new command. Closing the window runs the Closed handler,
    /// which clears the field, before the result is set.
    /// </summary>
    public ICommand Ok => ReactiveCommand.CreateFromTask(
        () =>
        {
            window.Close();
            this.tcs.SetResult("ok");
            return Task.CompletedTask;
        });

    public void Show(string message, string title)
    {
        // A second call while a window is open returns without changing the title or message.
        if (this.window != null)
        {
            return;
        }

        this.Title = title;
        this.Message = message;
        this.MessageFrom = $"Message from {Branding.BrandingContext.Default.Name}";
        this.tcs = new TaskCompletionSource<string>();
        this.window = new MessageBox
        {
            DataContext = this
        };
        // The field is cleared however the window closes, so a later Show can open a new one.
        this.window.Closed += (_, _) => this.window = null;
        this.window.Show();
        this.window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        this.window.Topmost = true;
    }
}
