/*
 * Routes four chat desktop message types to the shared IChatChannel. Only sending a message
 * replies to the desktop. Initialize and close run through SafeInvokeAsync with a label. The
 * archive request initializes the channel first and then asks for history.
 */
using System;
using System.Threading.Tasks;
using Serilog;
using EvroBex.Contracts.Desktop.Messages;
using EvroBex.Contracts.Models.Chat;
using EvroBex.Core.DesktopMessaging;
using Brinefen.Agent.IPC.NamedPipe;
using EvroBex.Tools;
using EvroBex.Core.Tools;

namespace EvroBex.Svc.Services.Chat;

public class ChatDesktopMessageHandler : IDesktopMessageHandler
{
    private readonly ILogger logger;
    private readonly IChatChannel chatChannel;

    public ChatDesktopMessageHandler(ILogger logger, IChatChannel chatChannel)
    {
        this.logger = logger;
        this.chatChannel = chatChannel;
    }

    /// <summary>
    /// Must match the switch below; any other type passes through the switch and does nothing.
    /// </summary>
    public DesktopMessageTypes[] MessageTypes => new[] { DesktopMessageTypes.ChatSendMessage, DesktopMessageTypes.ChatArchive, DesktopMessageTypes.ChatInitialize, DesktopMessageTypes.ChatClose };

    public async Task Invoke(IConnection<DesktopMessageTypes> connection, MessageBase<DesktopMessageTypes> message)
    {
        switch (message.Type)
        {
            case DesktopMessageTypes.ChatSendMessage:
                await SendMessage(connection, message);
                break;
            case DesktopMessageTypes.ChatArchive:
                await ChatArchive(connection, message);
                break;
            case DesktopMessageTypes.ChatInitialize:
                await ChatInitialize(connection, message);
                break;
            case DesktopMessageTypes.ChatClose:
                await ChatClose(connection, message);
                break;
        }
    }

    private async Task ChatClose(IConnection<DesktopMessageTypes> connection, MessageBase<DesktopMessageTypes> message)
    {
        await new Func<Task>(async () =>
        {
            await chatChannel.Close();
        }).SafeInvokeAsync("chat message handler: chat close");
    }

    /// <summary>
    /// Completes only once the channel is connected, because Initialize loops until then; its
    /// result is discarded and no reply is sent.
    /// </summary>
    private async Task ChatInitialize(IConnection<DesktopMessageTypes> connection, MessageBase<DesktopMessageTypes> message)
    {
        await new Func<Task<bool>>(async () =>
        {
            return await chatChannel.Initialize();
        }).SafeInvokeAsync("chat message handler: chat initialization");
    }

    /// <summary>
    /// Initializes first because history needs a channel and an interaction id. Initialize returns
    /// at once when a channel already exists.
    /// </summary>
    private async Task ChatArchive(IConnection<DesktopMessageTypes> connection, MessageBase<DesktopMessageTypes> message)
    {
        await chatChannel.Initialize();
        await chatChannel.GetArchiveMessages();
    }

    /// <summary>
    /// Every failure path replies with an empty ChatSendMessageResponse under the request's message
    /// id. This covers null text, a message the channel did not send, and a reply whose status is
    /// not "ok" or has no response. An empty string passes the null check, but ChatChannel returns
    /// no handler for it, so it also gets the empty reply.
    /// </summary>
    private async Task SendMessage(IConnection<DesktopMessageTypes> connection, MessageBase<DesktopMessageTypes> messageBase)
    {
        var message = messageBase.To<ChatSendMessageRequest>();

        string requestText = message.Message;
        if (requestText == null)
        {
            await connection.SendMessageSafe(DesktopMessageTypes.ChatSendMessage, new ChatSendMessageResponse(), messageBase.MessageId);
            return;
        }
        var (replyHandler, chatMessage) = await chatChannel.SendMessage(requestText);
        if (replyHandler == null)
        {
            await connection.SendMessageSafe(DesktopMessageTypes.ChatSendMessage, new ChatSendMessageResponse(), messageBase.MessageId);
            return;
        }

        // Waits for the server's reply to this specific send.
        var messageReply = (await replyHandler.WaitReply()).To<ChatMessageReply>();
        if (messageReply.Status != "ok" || messageReply.Response == null)
        {
            await connection.SendMessageSafe(DesktopMessageTypes.ChatSendMessage, new ChatSendMessageResponse(), messageBase.MessageId);
            return;
        }

        // Copies the server-assigned id onto the local message, so the desktop gets both the local
        // id and the server id.
        chatMessage.Id = messageReply.Response.Id;
        await connection.SendMessageSafe(DesktopMessageTypes.ChatSendMessage, new ChatSendMessageResponse()
        {
            Message = chatMessage
        }, messageBase.MessageId);
    }
}
