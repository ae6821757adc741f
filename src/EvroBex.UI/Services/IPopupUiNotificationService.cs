/*
 * Contract for displaying one popup message taken from the desktop contracts.
 */
using EvroBex.Contracts.Desktop.Messages;

namespace EvroBex.UI.Services;

public interface IPopupUiNotificationService
{
    void ShowMessage(PopupUiMessage message);
}
