using System.Collections.ObjectModel;
using Avalonia.Threading;
using ReactiveUI;
using EvroBex.Contracts.Models.Chat;
using EvroBex.UI.Branding;
using EvroBex.UI.Localization;

namespace EvroBex.UI.ViewModels;

/// <summary>
///     The chat page: the messages (a shop message carries the shop user's id), the typing notice, the state overlays
///     and the text the user sends
/// </summary>
public class ChatViewModel : LocalizableViewModel
{
    private readonly IBrandingContext brandingContext;
    private ChatState state = ChatState.Initializing;
    private string newMessage;
    private string error;
    private bool isSomeoneTyping;
    private DateTime? lastDate;

    public ChatViewModel(ILocalizationContext localizationContext, IBrandingContext brandingContext) : base(localizationContext)
    {
        this.brandingContext = brandingContext;
        brandingContext.BrandingChanged += (_, _) => this.RaisePropertyChanged(nameof(ShopName));
    }

    public event EventHandler<string> OnSendMessage;

    public ObservableCollection<object> ChatItems { get; } = new();

    public string ShopName => brandingContext.Name;

    public bool ToShowChatMessages => state == ChatState.Working;
    public bool ToShowInitializing => state == ChatState.Initializing;
    public bool IsChatArchived => state == ChatState.Archived;
    public bool ToShowError => state is ChatState.ConnectionError or ChatState.InitializationFailed;

    public string NewMessage
    {
        get => newMessage;
        set => this.RaiseAndSetIfChanged(ref newMessage, value);
    }

    public string Error
    {
        get => error;
        set => this.RaiseAndSetIfChanged(ref error, value);
    }

    public bool IsSomeoneTyping
    {
        get => isSomeoneTyping;
        set => this.RaiseAndSetIfChanged(ref isSomeoneTyping, value);
    }

    public void SendMessage()
    {
        var text = NewMessage?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        Error = null;
        NewMessage = string.Empty;
        OnSendMessage?.Invoke(this, text);
    }

    public Task Reset() => Dispatcher.UIThread.InvokeAsync(() =>
    {
        ChatItems.Clear();
        lastDate = null;
        NewMessage = string.Empty;
        Error = null;
        IsSomeoneTyping = false;
        SetState(ChatState.Initializing);
    }).GetTask();

    public Task SetChatState(ChatState chatState) => Dispatcher.UIThread.InvokeAsync(() => SetState(chatState)).GetTask();

    public Task AddNewMessages(params ChatMessage[] messages) => Dispatcher.UIThread.InvokeAsync(() =>
    {
        foreach (var message in messages)
        {
            var time = message.TimeStamp.ToLocalTime();
            if (lastDate != time.Date)
            {
                lastDate = time.Date;
                ChatItems.Add(new DateChatItem { Value = time.ToString("D") });
            }

            if (string.IsNullOrEmpty(message.UserId))
            {
                ChatItems.Add(new UserChatItem { Value = message.Content, DateString = time.ToString("HH:mm") });
            }
            else
            {
                ChatItems.Add(new ShopChatItem { Value = message.Content, DateString = time.ToString("HH:mm") });
            }
        }
    }).GetTask();

    private void SetState(ChatState chatState)
    {
        state = chatState;
        this.RaisePropertyChanged(nameof(ToShowChatMessages));
        this.RaisePropertyChanged(nameof(ToShowInitializing));
        this.RaisePropertyChanged(nameof(IsChatArchived));
        this.RaisePropertyChanged(nameof(ToShowError));
    }
}
