/*
 * Shows popup messages as message boxes on the Avalonia UI thread, logging whether each was shown
 * or failed.
 */
using Avalonia.Threading;
using Serilog;
using EvroBex.Contracts.Desktop.Messages;
using EvroBex.UI.Views;
using System;

namespace EvroBex.UI.Services
{
    public class PopupUiNotificationService : IPopupUiNotificationService
    {
        public PopupUiNotificationService(ILogger logger)
        {
            this.logger = logger;
        }

        public void ShowMessage(PopupUiMessage message)
        {
            // Queued to the UI thread without awaiting, so the caller returns at once; any
            // exception while building or showing the box is caught and logged at Information
            // level.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                try
                {
                    var box = new MessageBoxViewModel();
                    box.Show(message.Message, message.Title);
                    logger.Information("PopupUiMessage shown: {@message}", message);
                }
                catch (Exception ex)
                {
                    logger.Information(ex, "Failed to show PopupUiMessage: {@message}", message);
                }
            });
        }

        private readonly ILogger logger;
    }
}
