/*
 * Serves one named pipe per user from the system's user list and forwards each pipe's events.
 * Sends go to every connected pipe in turn, and a request-reply send returns the first pipe's
 * result. When a pipe disconnects, it is disposed and UserDisconnected fires. Disconnected fires
 * once no pipe is connected, and a fresh pipe is then opened for that user.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using Brinefen.Core.Common.Platform;
using Brinefen.Agent.DataModels.Contracts.EventArgs;
using EvroBex.Core.Tools;

namespace Brinefen.Agent.IPC.NamedPipe;

public class MultiUserNamedPipeServer<TMessageType> : IConnection<TMessageType> where TMessageType : Enum
{
    private readonly ILogger _logger;
    private readonly NamedPipeServer<TMessageType>.Factory _namedPipeServerFactory;
    private readonly string _name;
    private readonly ISystemApi _systemApi;
    private readonly ConcurrentDictionary<int, NamedPipeServer<TMessageType>> _namedPipes = [];
    private UserInfo[] _usersList;

    public MultiUserNamedPipeServer(string name, ILogger logger, ISystemApi systemApi, NamedPipeServer<TMessageType>.Factory namedPipeServerFactory)
    {
        _name = name;
        _logger = logger;
        _systemApi = systemApi;
        _namedPipeServerFactory = namedPipeServerFactory;
    }

    public async Task SendMessage(TMessageType type, object payload, Guid? answerTo = null)
    {
        // Values on a ConcurrentDictionary is a snapshot, so pipes added or removed meanwhile
        // don't affect this loop. Each send is awaited before the next pipe is written.
        var connectedPipes = _namedPipes.Values.Where(p => p.IsConnected);
        foreach (var pipe in connectedPipes)
        {
            await pipe.SendMessageSafe(type, payload, answerTo);
        }
    }

    public async Task SendMessage(MessageBase<TMessageType> message)
    {
        var connectedPipes = _namedPipes.Values.Where(p => p.IsConnected);
        foreach (var pipe in connectedPipes)
        {
            await ActionExtensions.SafeInvokeAsync(async () => await pipe.SendMessage(message));
        }
    }

    public async Task SendMessageSafe(TMessageType type, object payload, Guid? answerTo = null)
    {
        var connectedPipes = _namedPipes.Values.Where(p => p.IsConnected);
        foreach (var pipe in connectedPipes)
        {
            await ActionExtensions.SafeInvokeAsync(async () => await pipe.SendMessage(type, payload, answerTo));
        }
    }

    public async Task<MessageBase<TMessageType>> SendMessageAndWaitResponse(TMessageType type, object payload, Guid? answerTo = null, TimeSpan? awaitTimeout = null)
    {
        // Task.WhenAny takes whichever pipe finishes first, even if it finished by failing, and
        // reading Result then throws an AggregateException wrapping that failure. With no
        // connected pipe the list is empty and WhenAny throws ArgumentException.
        var tasks = _namedPipes.Values.Where(p => p.IsConnected)
            .Select(pipe => pipe.SendMessageAndWaitResponse(type, payload, answerTo, awaitTimeout)).ToList();

        var result = await Task.WhenAny(tasks);
        return result.Result;
    }

    public async Task<T> SendMessageAndWaitResponse<T>(TMessageType type, object payload, Guid? answerTo = null, TimeSpan? awaitTimeout = null)
    {
        var tasks = _namedPipes.Values.Where(p => p.IsConnected)
            .Select(pipe => pipe.SendMessageAndWaitResponse(type, payload, answerTo, awaitTimeout)).ToList();

        var result = await Task.WhenAny(tasks);
        return result.Result.To<T>();
    }

    public async Task Initialize()
    {
        _usersList = await _systemApi.GetUsersAsync();
        foreach (var user in _usersList)
        {
            OpenConnection(user);
        }
    }

    public event EventHandler Connected;
    public event EventHandler Disconnected;
    public event EventHandler<UserEventArgs> UserDisconnected;
    public event EventHandler<MessageBase<TMessageType>> MessageReceived;

    private void OnDisconnected(object s, EventArgs e)
    {
        // Stays 0 when the sender is not a NamedPipeServer or is not in the map, and the user
        // lookup below then runs with id 0.
        var userIdToRemove = 0;
        ActionExtensions.SafeInvoke(() =>
        {
            if (s is not NamedPipeServer<TMessageType> pipeServer)
            {
                return;
            }

            // Disposed and removed, so OpenConnection below finds no entry for the user and builds
            // a new server.
            pipeServer.Dispose();
            userIdToRemove = _namedPipes.FirstOrDefault(pair => pair.Value == pipeServer).Key;
            _namedPipes.TryRemove(userIdToRemove, out _);
        });

        var user = _usersList.FirstOrDefault(u => u.Id == userIdToRemove);
        if (user == null)
        {
            _logger.Warning("User with id {userId} not found in list of connected users", userIdToRemove);
            return;
        }

        _logger.Debug("User {userName} with id {userId} disconnected", user.UserName, user.Id);
        UserDisconnected?.Invoke(s, new UserEventArgs { UserId = user.Id, UserName = user.UserName });

        if (_namedPipes.All(p => !p.Value.IsConnected))
        {
            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        OpenConnection(user);
    }

    private void OpenConnection(UserInfo user)
    {
        var userId = user.Id;
        // Example: base name "agent" and user id 1000 give "agent.1000", which NamedPipeBase then
        // inserts into the settings' name format.
        var serverName = $"{_name}.{userId}";

        _namedPipes.TryGetValue(userId, out var existingPipe);
        // A pipe that is still connected is kept; a disconnected or missing one is replaced.
        if (existingPipe?.IsConnected == true)
        {
            return;
        }

        try
        {
            var pipeServer = _namedPipeServerFactory(serverName);
            // Set before Initialize because the server's post-creation step uses OwnerId to choose
            // the pipe's owner and mode.
            pipeServer.OwnerId = userId;
            pipeServer.Connected += (s, e) => Connected?.Invoke(s, e);
            pipeServer.Disconnected += OnDisconnected;
            pipeServer.MessageReceived += (s, e) => MessageReceived?.Invoke(s, e);
            // The old server's handler is detached before it is disposed, so a Disconnected raised
            // during its teardown does not re-enter OnDisconnected and reopen this user's pipe a
            // second time.
            existingPipe?.Disconnected -= OnDisconnected;
            existingPipe?.Dispose();
            pipeServer.Initialize();
            _namedPipes[userId] = pipeServer;
            _logger.Information("Named pipe {pipeName} for user {user} created", serverName, userId);
        }
        catch (Exception e)
        {
            _logger.Information(e, "Failed to create ui multi user named pipe {name}", _name);
        }
    }
}
