using System.Diagnostics;
using System.Windows.Input;
using Avalonia.Controls;
using ReactiveUI;
using Serilog;
using EvroBex.UI.Services;
using EvroBex.UI.Views;

namespace EvroBex.UI.ViewModels;

/// <summary>
///     The Splashtop window: Full Disk Access of the agent and Splashtop's own permissions, as the service sees them
/// </summary>
public class GrantSplashtopPermissionsViewModel : ViewModelBase
{
    private readonly ILogger logger;
    private readonly BrinefenMainServiceConnection svcConnection;
    private bool isFullDiskAccessProvided;
    private bool isSplashtopProvided;
    private string error;
    private Window window;

    public GrantSplashtopPermissionsViewModel(ILogger logger, BrinefenMainServiceConnection svcConnection)
    {
        this.logger = logger;
        this.svcConnection = svcConnection;
    }

    public bool IsFullDiskAccessProvided
    {
        get => isFullDiskAccessProvided;
        set => this.RaiseAndSetIfChanged(ref isFullDiskAccessProvided, value);
    }

    public bool IsSplashtopProvided
    {
        get => isSplashtopProvided;
        set => this.RaiseAndSetIfChanged(ref isSplashtopProvided, value);
    }

    public string Error
    {
        get => error;
        set => this.RaiseAndSetIfChanged(ref error, value);
    }

    public ICommand FullDiskAccessCommand => ReactiveCommand.CreateFromTask(() => svcConnection.RequestFullDiskPermissions());

    public ICommand SplashtopCommand => ReactiveCommand.Create(() => Process.Start("open", "-a \"Splashtop Streamer\"")?.Dispose());

    public ICommand ContinueCommand => ReactiveCommand.CreateFromTask(async () =>
    {
        await Refresh();
        if (IsFullDiskAccessProvided && IsSplashtopProvided)
        {
            window?.Close();
            return;
        }

        Error ??= "Not all permissions are provided yet.";
    });

    public async Task Show()
    {
        window = new GrantSplashtopPermissionsWindow { DataContext = this };
        window.Show();
        await Refresh();
    }

    private async Task Refresh()
    {
        try
        {
            Error = null;
            IsFullDiskAccessProvided = (await svcConnection.CheckPermissions())?.FullDiskAccess == true;
            IsSplashtopProvided = (await svcConnection.GetSplashtopPermissions())?.Value == true;
        }
        catch (Exception e)
        {
            logger.Warning(e, "Failed to get the permissions from the service");
            Error = "The service could not be asked for the permissions.";
        }
    }
}
