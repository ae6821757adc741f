/*
 * Steps of creating a new ticket; None is zero and so the default.
 */
namespace EvroBex.UI.ViewModels;

public enum CreateNewTicketViewModelState
{
    None,
    InProgress,
    Error,
    Done,
}
