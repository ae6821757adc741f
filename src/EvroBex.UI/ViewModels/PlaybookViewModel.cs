/*
 * Backs a diagnostics page. It loads the system state from the service connection into four fixed
 * alert cards and lets each card ask the service to rerun its check. It also offers commands to
 * return to the dashboard, uninstall, toggle branding, throw a test exception, and load the CPU or
 * memory. Alerts are fetched from the constructor and again each time RefreshAlerts runs. Failures
 * there and in alert checks are logged as warnings.
 */
using System.Windows.Input;
using Newtonsoft.Json;
using ReactiveUI;
using Serilog;
using SkiaSharp;
using EvroBex.Contracts;
using EvroBex.Core.Tools;
using EvroBex.UI.Branding;
using EvroBex.UI.Core;
using EvroBex.UI.Services;

namespace EvroBex.UI.ViewModels;

public class PlaybookViewModel : ViewModelBase
{
    private readonly IBrandingContext _brandingContext;
    private readonly ILogger _logger;
    private readonly IProcessTools _processTools;
    private readonly ApplicationState _state;
    private readonly BrinefenMainServiceConnection _svcConnection;
    /// <summary>
    /// Stays null until a refresh succeeds, despite its non-nullable type.
    /// </summary>
    private AlertViewModel[] _alerts = null!;
    
    /// <summary>
    /// Holds every 10 MiB block added by ConsumeMemoryCommand, so each block stays reachable for as
    /// long as this view model does.
    /// </summary>
    private readonly List<byte[]> _consumedMemory = new();

    public PlaybookViewModel(
        ILogger logger, 
        IBrandingContext brandingContext,
        IProcessTools processTools,
        ApplicationState state, 
        BrinefenMainServiceConnection svcConnection)
    {
        _state = state;
        _brandingContext = brandingContext;
        _processTools = processTools;
        _logger = logger;
        _svcConnection = svcConnection;
        // The load is asynchronous, so Alerts can still be null when the constructor returns.
        RefreshAlerts.Execute(null);
    }

    public ICommand BackToDashboard =>
        ReactiveCommand.Create<MainWindowState>(() =>
            _state.MainWindowState = MainWindowState.Dashboard);

    public static ICommand RaiseErrorCommand => ReactiveCommand.Create(() =>
    {
        throw new ApplicationException("Some fake exception");
    });

    public ICommand UninstallCommand => ReactiveCommand.Create(() =>
        _svcConnection.Uninstall());
    
    public bool IsBrandingEnabled
    {
        get => _brandingContext.IsBrandingEnabled;
        set
        {
            _brandingContext.IsBrandingEnabled = value;
            this.RaisePropertyChanged();
        }
    }
    

    public AlertViewModel[] Alerts
    {
        get => _alerts;
        set => this.RaiseAndSetIfChanged(ref _alerts, value);
    }

    public ICommand RefreshAlerts => ReactiveCommand.CreateFromTask(async () =>
    {
        try
        {
            var state = await _svcConnection.GetSystemState();
            // A missing State or a null list becomes empty, and every card then reads "Alert not
            // found".
            var alerts = state.State?.Alerts ?? [];

            // Each card looks up its own name in the same shared list and reports through
            // RunAlert.
            Alerts = new[]
            {
                new AlertViewModel(AlertNames.NoAntivirus, "No Antivirus", alerts, RunAlert),
                new AlertViewModel(AlertNames.LowDiskSpace, "Low Disk Space", alerts, this.RunAlert),
                new AlertViewModel(AlertNames.SmartFailure, "Smart Failure", alerts, this.RunAlert),
                new AlertViewModel(AlertNames.HddDefragmentation, "Hdd Defragmentation", alerts, this.RunAlert),
            };
        }
        catch (Exception e)
        {
            _logger.Warning(e, "Failed to retrieve system state");
        }
    });

    /// <summary>
    /// Being async void, no caller can observe its exceptions, so failures of the awaited check are
    /// caught and logged here.
    /// </summary>
    private async void RunAlert(string name)
    {
        try
        {
            await _svcConnection.RunAlertCheck(name);
        }
        catch (Exception e)
        {
            _logger.Warning(e, "Failed to run the alert check {name}", name);
        }
    }

    public ICommand ConsumeCpuCommand => ReactiveCommand.Create(() =>
    {
        try
        {
            // The call runs synchronously inside the command and cannot be cancelled from here.
            _processTools.ConsumeCPU(10, CancellationToken.None);
        }
        catch (Exception e)
        {
            _logger.Warning(e, "Failed to consume CPU");
        }
    });

    public ICommand ConsumeMemoryCommand => ReactiveCommand.Create(() =>
    {
        try
        {
            _consumedMemory.Add(new byte[1024 * 1024 * 10]);
        }
        catch (Exception e)
        {
            _logger.Warning(e, "Failed to consume memory");
        }
    });
    
    /// <summary>
    /// Every dependency passed in is null.
    /// </summary>
    public static PlaybookViewModel DesignInstance { get; } = new(null!, null!, null!, null!, null!);
}
