/*
 * Contract for showing chat notifications, with or without a given message, and clearing them.
 */
using EvroBex.Contracts.Models.Chat;

namespace EvroBex.UI.Services;

public interface IChatNotificationService
{
    void Show();
    void Show(ChatMessage message);
    void ClearNotifications();
}
