using System;
using System.Threading.Tasks;
using EvroBex.Contracts.Models.Chat;
using EvroBex.Svc.Services.Phoenix;

namespace EvroBex.Svc.Services.Chat;

public interface IChatChannel
{
    event EventHandler<ChatMessage> ChatMessageReceived;
    event EventHandler<ChatTypingNotice> ChatTypingNoticeReceived;
    event EventHandler ConnectionStateChanged;
    event EventHandler<PhoenixEnvelope> ChatArchived;
    bool IsConnected { get; }
    Task<bool> Initialize();
    Task Close();
    Task<(IPhoenixReplyHandler, ChatMessage)> SendMessage(string message);
    Task GetArchiveMessages();
}
