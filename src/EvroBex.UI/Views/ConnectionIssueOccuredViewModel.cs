/*
 * Asks the user to retry or cancel through a window and returns the choice as an awaited result;
 * the commands complete the pending result and close the window, and closing clears it so the next
 * Show opens a fresh one.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using ReactiveUI;
using EvroBex.UI.ViewModels;
using EvroBex.Contracts.Desktop.Messages;
using System.Windows.Input;

namespace EvroBex.UI.Views;

public class ConnectionIssueOccuredViewModel : ViewModelBase
{
    public static readonly ConnectionIssueOccuredViewModel DesignInstance = new();

    private TaskCompletionSource<ConnectionIssueOccuredResult> tcs = null!;
    private Window window = null!;

    public ICommand Retry => ReactiveCommand.CreateFromTask(() =>
    {
        // Setting the result before Close makes Retry win; OnClosing's TrySetResult then does
        // nothing.
        tcs.SetResult(ConnectionIssueOccuredResult.Retry);
        window.Close();
        return Task.CompletedTask;
    });

    public ICommand Cancel => ReactiveCommand.CreateFromTask(() =>
    {
        tcs.SetResult(ConnectionIssueOccuredResult.Cancel);
        window.Close();
        return Task.CompletedTask;
    });

    public async Task<ConnectionIssueOccuredResult> Show()
    {
        // A second caller awaits the pending choice rather than opening another window.
        if (tcs is not null)
        {
            return await tcs.Task;
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            tcs = new TaskCompletionSource<ConnectionIssueOccuredResult>();
            window = new ConnectionIssueOccuredView { DataContext = this };
            window.Closing += OnClosing;
            window.Show();
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.Topmost = true;
        });

        return await tcs.Task;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Closing from the window frame yields Cancel.
        tcs.TrySetResult(ConnectionIssueOccuredResult.Cancel);
        tcs = null!;
    }
}
