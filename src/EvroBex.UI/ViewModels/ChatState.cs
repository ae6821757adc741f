/*
 * Chat lifecycle states; Connected and InitializationError alias Working and InitializationFailed.
 */
namespace EvroBex.UI.ViewModels;

public enum ChatState
{
    Initializing,
    InitializationFailed,
    Working,
    ConnectionError,
    Archived,

    Connected = Working,
    InitializationError = InitializationFailed,
}
