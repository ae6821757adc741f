/*
 * Collects incoming chat messages into one pending notification and keeps the notification view
 * model's title and content in step with how many are pending. Each Show overload adds one
 * message, re-renders the texts and displays the view model, while ClearNotifications empties the
 * list, re-renders to empty strings and hides it. A branding change re-renders because both
 * non-empty titles embed the branding name. A click on the notification switches the main window
 * to the chat view and makes it visible.
 */
using EvroBex.Contracts.Models.Chat;
using EvroBex.UI.Branding;
using EvroBex.UI.Core;
using EvroBex.UI.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvroBex.UI.Services
{
    public class ChatNotificationService : IChatNotificationService
    {
        public ChatNotificationService(ChatNotificationViewModel chatNotificationViewModel,
            IBrandingContext brandingContext,
            ApplicationState applicationState)
        {
            this.chatNotificationViewModel = chatNotificationViewModel;
            this.brandingContext = brandingContext;
            this.applicationState = applicationState;

            // Re-rendering here lets an already visible notification pick up the new name; with no
            // pending messages it just writes empty strings again.
            brandingContext.BrandingChanged += (_, _) => UpdateTexts();
            chatNotificationViewModel.Clicked += OnClick;
        }

        /// <summary>
        /// Only changes window state; the pending list is emptied when ChatService reacts to the
        /// chat window becoming visible and calls ClearNotifications.
        /// </summary>
        private void OnClick(object? sender, EventArgs e)
        {
            applicationState.MainWindowState = MainWindowState.Chat;
            applicationState.MainWindowVisible = true;
        }

        public void Show()
        {
            // A placeholder counts as a real pending message, so two calls of this overload give
            // the summary text "You have 2 new messages."
            messages.Add(new ChatMessage() { Content = "New message received" });
            UpdateTexts();
            chatNotificationViewModel.Show();
        }

        public void Show(ChatMessage message)
        {
            messages.Add(message);
            UpdateTexts();
            chatNotificationViewModel.Show();
        }

        public void ClearNotifications()
        {
            messages.Clear();
            UpdateTexts();
            chatNotificationViewModel.Hide();
        }

        /// <summary>
        /// Title and content follow the pending count: 0 gives empty strings, 1 shows that
        /// message's own content, and 3 gives the summary "You have 3 new messages."
        /// </summary>
        private void UpdateTexts()
        {
            switch(messages.Count)
            {
                case 0:
                    chatNotificationViewModel.Title = string.Empty;
                    chatNotificationViewModel.Content = string.Empty;
                    break;
                case 1:
                    chatNotificationViewModel.Title = $"Message from {brandingContext.Name}";
                    chatNotificationViewModel.Content = messages.First().Content;
                    break;
                default:
                    chatNotificationViewModel.Title = $"New messages from {brandingContext.Name}";
                    chatNotificationViewModel.Content = $"You have {messages.Count} new messages.";
                    break;
            }
        }

        private readonly ChatNotificationViewModel chatNotificationViewModel;
        private readonly IBrandingContext brandingContext;
        private readonly ApplicationState applicationState;

        /// <summary>
        /// Grows by one on each Show, with no limit, until ClearNotifications empties it.
        /// </summary>
        private readonly List<ChatMessage> messages = new List<ChatMessage>();
    }
}
