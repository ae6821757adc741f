/*
 * Drives the main window by choosing which child view model fills Content from the shared
 * application state's MainWindowState. It also keeps the title in step with that state and the
 * branding name, and mirrors the service connection's status. The full constructor subscribes to
 * state, connection and branding events, then shows the first view. The parameterless constructor
 * wires up nothing.
 */
using Avalonia.Controls;
using ReactiveUI;
using SkiaSharp;
using EvroBex.Contracts.Desktop.Models;
using EvroBex.UI.Branding;
using EvroBex.UI.Core;
using EvroBex.UI.Localization;
using EvroBex.UI.Services;

namespace EvroBex.UI.ViewModels;

public class MainWindowViewModel : LocalizableViewModel
{
    private readonly BrinefenContainer container;
    private readonly ApplicationState applicationState;
    private readonly IBrandingContext brandingContext;
    
    /// <summary>
    /// Each read builds a new parameterless instance with no container or state, so it only carries
    /// the default title.
    /// </summary>
    public static MainWindowViewModel DesignInstance { get => new();}

    private string title = "BrinefenMSP";
    private ViewModelBase content;
    private double windowHeight;
    private bool isMainConnectionConnected;

    public MainWindowViewModel() : base(LocalizationContext.Default)
    {
    }

    public MainWindowViewModel(
        ApplicationState applicationState,
        BrinefenContainer container, 
        BrinefenMainServiceConnection svcConnection,
        ILocalizationContext localizationContext,
        IBrandingContext brandingContext) : base(localizationContext)
    {
        this.brandingContext = brandingContext;
        this.container = container;
        this.applicationState = applicationState;
        this.applicationState.PropertyChanged += StateOnPropertyChanged;
        svcConnection.ConnectionStateChanged += (s, e) =>
        {
            IsMainConnectionConnected = svcConnection.IsConnected; 
        };
        // Seeds the flag with the current status, because the handler above runs only when the
        // event is raised.
        IsMainConnectionConnected = svcConnection.IsConnected;
        this.brandingContext.BrandingChanged += (s, e) =>
        {
            UpdateTitle();
        };
        // Only the view is chosen here, not the title, so the title keeps its initial value until
        // the state or branding changes.
        SwitchToView();
    }

    public BrinefenConfiguration Configuration => applicationState.BrinefenConfiguration;
    
    public ViewModelBase Content
    {
        get => content;
        set
        {
            // Unlike the setters that use RaiseAndSetIfChanged, this raises a change on every set,
            // even for the same value.
            content = value;
            this.RaisePropertyChanged();
        }
    }

    public string Title
    {
        get => title;
        set
        {
            title = value;
            this.RaisePropertyChanged();
        }
    }

    public bool IsMainConnectionConnected
    {
        get => isMainConnectionConnected;
        set => this.RaiseAndSetIfChanged(ref isMainConnectionConnected, value);
    }
    
    public double WindowHeight
    {
        get => windowHeight;
        set => this.RaiseAndSetIfChanged(ref windowHeight, value);
    }

    private void SwitchToView()
    {
        // Any state not listed here falls back to the dashboard. The container is asked again on
        // every switch.
        Content = applicationState.MainWindowState switch
        {
            MainWindowState.Setup => this.container.Resolve<RegistrationViewModel>(),
            MainWindowState.RequestHelp => this.container.Resolve<CreateNewTicketViewModel>(),
            MainWindowState.Chat => this.container.Resolve<ChatViewModel>(),
            _ => this.container.Resolve<DashboardViewModel>()
        };
    }

    private void UpdateTitle()
    {
        // RequestHelp uses the chosen form's instruction title, or "Request form" when no form is
        // chosen or that title is null, empty or whitespace.
        Title = applicationState.MainWindowState switch
        {
            MainWindowState.RequestHelp => 
                string.IsNullOrWhiteSpace(applicationState.ChosenContactForm?.InstructionsTitle) 
                    ? "Request form" : applicationState.ChosenContactForm.InstructionsTitle,
            MainWindowState.Chat => $"Chat with {this.brandingContext.Name}",
            _ => brandingContext.Name
        };
    }
    
    private void StateOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A ChosenContactForm change is handled like a MainWindowState change, because the
        // request-help title depends on the form. Other property names are ignored.
        switch (e.PropertyName)
        {
            case nameof(ApplicationState.MainWindowState):
                SwitchToView();
                UpdateTitle();
                break;
            case nameof(ApplicationState.BrinefenConfiguration):
                this.RaisePropertyChanged(nameof(Configuration));
                break;
            case nameof(ApplicationState.ChosenContactForm):
                SwitchToView();
                UpdateTitle();
                break;
        }
    }

    
}
