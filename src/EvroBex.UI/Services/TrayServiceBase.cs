using System.ComponentModel;
using Avalonia.Threading;
using Serilog;
using EvroBex.Contracts.Models;
using EvroBex.Core.Tools;
using EvroBex.UI.Branding;
using EvroBex.UI.Core;

namespace EvroBex.UI.Services;

/// <summary>
///     The status icon and its menu: the UI's own items, the items of the device options, then the hidden ones;
///     built again when the configuration or the branding changes
/// </summary>
public abstract class TrayServiceBase
{
    private readonly ILogger logger;
    private readonly IBrandingContext brandingContext;
    private readonly ApplicationState applicationState;

    protected TrayServiceBase(ILogger logger, IBrandingContext brandingContext, ApplicationState applicationState,
        BrinefenMainServiceConnection brinefenMainServiceConnection)
    {
        this.logger = logger;
        this.brandingContext = brandingContext;
        this.applicationState = applicationState;
    }

    public void Start()
    {
        applicationState.PropertyChanged += OnApplicationStateChanged;
        brandingContext.BrandingChanged += (_, _) => Update();
        Update();
    }

    protected virtual Task AddHiddenMenus() => Task.CompletedTask;

    protected abstract void AddMenuItem(string title, Action cb, bool hidden = false);
    protected abstract void ClearMenuItems();
    protected abstract void ExecuteScriptCommand(string command);
    protected abstract void ExecuteScriptFile(string fileName, string args);
    protected abstract void OpenDefaultApplication(string uri);
    protected abstract void RemoveStatusIcon();
    protected abstract void SetStatusIcon(string label, byte[] imgBytes, Action? doubleClickAction);

    private void OnApplicationStateChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ApplicationState.BrinefenConfiguration))
        {
            Update();
        }
    }

    private async void Update()
    {
        try
        {
            var summary = applicationState.BrinefenConfiguration?.InstanceSummary;
            var icon = summary?.Shop?.BrandingIcon?.NormalizePath();
            SetStatusIcon(brandingContext.Name, File.Exists(icon) ? await File.ReadAllBytesAsync(icon) : [], () => ShowMainWindow(MainWindowState.Main));

            ClearMenuItems();
            AddMenuItem($"Open {brandingContext.Name}", () => ShowMainWindow(MainWindowState.Main));
            AddMenuItem("Chat", () => ShowMainWindow(MainWindowState.Chat));

            foreach (var item in summary?.Device?.BrinefenOptionStorage?.SystemTrayMenuItems ?? new List<SystemTrayMenuItem>())
            {
                AddMenuItem(item.Title, () => RunMenuItem(item));
            }

            await AddHiddenMenus();
        }
        catch (Exception e)
        {
            logger.Error(e, "Failed to update the tray menu");
        }
    }

    private void ShowMainWindow(MainWindowState state) => Dispatcher.UIThread.Post(() =>
    {
        applicationState.MainWindowState = state;
        applicationState.MainWindowVisible = true;
    });

    private void RunMenuItem(SystemTrayMenuItem item)
    {
        try
        {
            logger.Information("Tray menu item {title} ({type}) chosen", item.Title, item.MenuType);
            switch (item.MenuType)
            {
                case "file":
                    ExecuteScriptFile(item.URL.NormalizePath(), string.Empty);
                    break;
                case "command":
                    ExecuteScriptCommand(item.URL);
                    break;
                default:
                    OpenDefaultApplication(item.URL);
                    break;
            }
        }
        catch (Exception e)
        {
            logger.Error(e, "Failed to run tray menu item {title}", item.Title);
        }
    }
}
