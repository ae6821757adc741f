/*
 * Outcome of a ticket creation attempt; Success is zero, the default value.
 */
namespace EvroBex.UI.Services;

public enum CreateTicketResult
{

    Success,
    ScreenRecordIsNotAllowed,
    Failure
}
