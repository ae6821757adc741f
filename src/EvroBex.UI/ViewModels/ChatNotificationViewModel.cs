/*
 * Holds a chat notification's title and text and passes show, hide and click requests on to
 * whatever subscribes to its events. Title and Content raise change notifications only when the
 * new value differs. Show, Hide and OnClick just fire their event and do nothing when no handler
 * is attached.
 */
using System;
using ReactiveUI;
using EvroBex.UI.Localization;

namespace EvroBex.UI.ViewModels
{
    public class ChatNotificationViewModel : LocalizableViewModel
    {
        /// <summary>
        /// Shared instance built with the default localization context and the placeholder title
        /// and content below.
        /// </summary>
        public static readonly ChatNotificationViewModel DesignInstance = new ChatNotificationViewModel();
        private string content = "Stub message you received";
        private string title = "Message from CallaTor";

        public ChatNotificationViewModel() : this(LocalizationContext.Default)
        {
        }

        public ChatNotificationViewModel(ILocalizationContext localizationContext) : base(localizationContext)
        {
        }

        public string Title
        {
            get => title;
            set => this.RaiseAndSetIfChanged(ref title, value);
        }

        public string Content
        {
            get => content;
            set => this.RaiseAndSetIfChanged(ref content, value);
        }

        public event EventHandler? RequestHide;
        public event EventHandler? RequestShow;
        public event EventHandler? Clicked;

        public void Show()
        {
            RequestShow?.Invoke(this, new EventArgs());
        }

        public void Hide()
        {
            RequestHide?.Invoke(this, new EventArgs());
        }

        public void OnClick()
        {
            Clicked?.Invoke(this, new EventArgs());
        }
    }
}
