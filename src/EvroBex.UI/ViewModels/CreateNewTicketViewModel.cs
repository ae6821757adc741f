using System.Windows.Input;
using ReactiveUI;
using EvroBex.Contracts.Models;
using EvroBex.UI.Core;
using EvroBex.UI.Localization;
using EvroBex.UI.Services;

namespace EvroBex.UI.ViewModels;

/// <summary>
///     The request-help form: a ticket through the service under the chosen contact form, with an optional screenshot
/// </summary>
public class CreateNewTicketViewModel : LocalizableViewModel
{
    private readonly ITicketService ticketService;
    private readonly ApplicationState applicationState;
    private CreateNewTicketViewModelState state;
    private string message;

    public CreateNewTicketViewModel(ILocalizationContext localizationContext, ITicketService ticketService, ApplicationState applicationState)
        : base(localizationContext)
    {
        this.ticketService = ticketService;
        this.applicationState = applicationState;
        var device = applicationState.BrinefenConfiguration?.InstanceSummary?.Device;
        Name = device?.CustomerName;
        Email = device?.CustomerEmail;
        Phone = device?.CustomerPhoneNumber;
    }

    public string Instructions => applicationState.ChosenContactForm?.InstructionsBody ?? "Describe your problem and we will get back to you.";

    public string Name { get; set; }
    public string Email { get; set; }
    public string Phone { get; set; }
    public string Subject { get; set; }
    public string Description { get; set; }
    public bool ToTakeScreenshot { get; set; }

    public CreateNewTicketViewModelState State
    {
        get => state;
        set
        {
            this.RaiseAndSetIfChanged(ref state, value);
            this.RaisePropertyChanged(nameof(IsFormEnabled));
        }
    }

    public bool IsFormEnabled => State is CreateNewTicketViewModelState.None or CreateNewTicketViewModelState.Error;

    public string Message
    {
        get => message;
        set => this.RaiseAndSetIfChanged(ref message, value);
    }

    public ICommand Submit => ReactiveCommand.CreateFromTask(async () =>
    {
        State = CreateNewTicketViewModelState.InProgress;
        Message = "Sending...";
        var policy = applicationState.ChosenContactForm;
        var result = await ticketService.CreateTicket(new CreateTicketParams(Name, Email, Phone, Subject, Description, ToTakeScreenshot), policy);
        (State, Message) = result switch
        {
            CreateTicketResult.Success => (CreateNewTicketViewModelState.Done, policy?.SuccessBody ?? "Your request has been sent."),
            CreateTicketResult.ScreenRecordIsNotAllowed => (CreateNewTicketViewModelState.Error, "Screen Recording is not allowed: send without the screenshot or allow it."),
            _ => (CreateNewTicketViewModelState.Error, "The request could not be sent. Please try again.")
        };
    });

    public ICommand Back => ReactiveCommand.Create(() => applicationState.MainWindowState = MainWindowState.Main);
}
