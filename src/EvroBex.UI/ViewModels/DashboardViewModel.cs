using ReactiveUI;
using EvroBex.UI.Core;
using EvroBex.UI.Localization;

namespace EvroBex.UI.ViewModels;

/// <summary>
///     The customer and the provider from the configuration, and a button per page the main window offers
/// </summary>
public class DashboardViewModel : LocalizableViewModel
{
    public DashboardViewModel(ILocalizationContext localizationContext, ApplicationState applicationState) : base(localizationContext)
    {
        ApplicationState = applicationState;
        Buttons = new[]
        {
            new DashboardButtonViewModel("open", "Chat", ReactiveCommand.Create(() => applicationState.MainWindowState = MainWindowState.Chat)),
            new DashboardButtonViewModel("other", "Request help", ReactiveCommand.Create(() => applicationState.MainWindowState = MainWindowState.RequestHelp)),
        };
    }

    public ApplicationState ApplicationState { get; }

    public DashboardButtonViewModel[] Buttons { get; }
}
