/*
 * Supplies the setup screen's cancel action, which reports wrong setup data to the service
 * connection and then ends the process with exit code 0. The parameterless constructor, used by
 * DesignInstance, leaves the logger, state and connection unset.
 */
using ReactiveUI;
using Serilog;
using EvroBex.UI.Core;
using EvroBex.UI.Localization;
using EvroBex.UI.Services;

namespace EvroBex.UI.ViewModels;

public class RegistrationViewModel : LocalizableViewModel
{
    public RegistrationViewModel() : base(LocalizationContext.Default)
    {
    }

    private readonly ILogger logger;
    private readonly ApplicationState applicationState;
    private readonly BrinefenMainServiceConnection svcConnection;

    public RegistrationViewModel(
        ILogger logger, 
        ApplicationState applicationState, 
        BrinefenMainServiceConnection svcConnection,
        ILocalizationContext localizationContext) : base(localizationContext)
    {
        this.logger = logger;
        this.applicationState = applicationState;
        this.svcConnection = svcConnection;
    }

    public System.Windows.Input.ICommand CancelCommand => ReactiveCommand.CreateFromTask(async () =>
    {
        await svcConnection.SubmitWrongSetupData();
        // Runs only after the report completes. If the report throws, the process keeps running.
        Environment.Exit(0);
    });

    public static RegistrationViewModel DesignInstance { get; } = new RegistrationViewModel();
}
