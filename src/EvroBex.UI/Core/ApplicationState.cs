using ReactiveUI;
using EvroBex.Contracts.Desktop.Models;
using EvroBex.Contracts.Models;

namespace EvroBex.UI.Core;

/// <summary>
///     What the UI shows: the main window and its page, the configuration from the service, the chosen contact form
/// </summary>
public class ApplicationState : ReactiveObject
{
    private bool mainWindowVisible;
    private MainWindowState mainWindowState = MainWindowState.Main;
    private BrinefenConfiguration brinefenConfiguration;
    private ContactFormPolicy chosenContactForm;

    public bool MainWindowVisible
    {
        get => mainWindowVisible;
        set => this.RaiseAndSetIfChanged(ref mainWindowVisible, value);
    }

    public MainWindowState MainWindowState
    {
        get => mainWindowState;
        set => this.RaiseAndSetIfChanged(ref mainWindowState, value);
    }

    public BrinefenConfiguration BrinefenConfiguration
    {
        get => brinefenConfiguration;
        set => this.RaiseAndSetIfChanged(ref brinefenConfiguration, value);
    }

    public ContactFormPolicy ChosenContactForm
    {
        get => chosenContactForm;
        set => this.RaiseAndSetIfChanged(ref chosenContactForm, value);
    }
}
