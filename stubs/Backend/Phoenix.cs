// Websockets of the backend stand-in (see Program.cs) with Phoenix channels framing as the agent's PhoenixChannel speaks it:
// each text frame is one message, in the object form {"topic","event","payload","ref"} (what the agent sends) or the array
// form [join_ref, ref, topic, event, payload]; the stand-in answers in the form the client used. Heartbeats (topic "phoenix")
// and joins get a phx_reply {"status","response"} with the same ref. Pushes are sent to the clients joined to a topic.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using static Backend.J;

namespace Backend;

sealed class PhoenixClient(int id, WebSocket socket, string kind, string path, (long Account, long Asset)? chatOwner)
{
    public int Id { get; } = id;
    public WebSocket Socket { get; } = socket;
    public string Kind { get; } = kind; // "chat" or "realtime"
    public string Path { get; } = path;
    public (long Account, long Asset)? ChatOwner { get; } = chatOwner; // from the cc_jwt token
    public SemaphoreSlim SendLock { get; } = new(1, 1);
    public Dictionary<string, string?> Topics { get; } = []; // joined topic -> join_ref; lock the client
    public bool ArrayForm { get; set; }
}

sealed class PhoenixHub(RequestLog log, State state)
{
    readonly List<PhoenixClient> clients = [];
    readonly List<JsonObject> replies = []; // what the realtime clients sent back to pushes
    int clientSeq, pushSeq;

    public async Task Accept(HttpContext ctx, string kind)
    {
        var path = ctx.Request.Path.Value ?? "";
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        (long, long)? owner = null;
        if (kind == "chat" && (owner = state.TokenOwner(ctx.Request.Query["token"].ToString())) == null)
        {
            log.Write(new JsonObject { ["kind"] = "ws", ["dir"] = "rejected", ["path"] = path, ["reason"] = "unknown token" });
            ctx.Response.StatusCode = 403;
            return;
        }
        using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
        var client = new PhoenixClient(Interlocked.Increment(ref clientSeq), socket, kind, path, owner);
        lock (clients) clients.Add(client);
        log.Write(new JsonObject { ["kind"] = "ws", ["dir"] = "connect", ["path"] = path, ["socket"] = client.Id });
        try
        {
            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ctx.RequestAborted);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    break;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                try { await Handle(client, text); }
                catch (Exception e) when (e is not WebSocketException and not OperationCanceledException)
                {
                    log.Write(new JsonObject { ["kind"] = "ws", ["dir"] = "error", ["path"] = path, ["socket"] = client.Id, ["error"] = e.Message, ["text"] = text });
                }
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        finally
        {
            lock (clients) clients.Remove(client);
            log.Write(new JsonObject { ["kind"] = "ws", ["dir"] = "disconnect", ["path"] = path, ["socket"] = client.Id });
        }
    }

    async Task Handle(PhoenixClient c, string text)
    {
        JsonNode? node;
        try { node = JsonNode.Parse(text); }
        catch (JsonException) { node = null; }
        string? joinRef, @ref, topic, @event;
        JsonNode? payload;
        if (node is JsonArray { Count: 5 } a)
        {
            c.ArrayForm = true;
            (joinRef, @ref, topic, @event, payload) = (S(a[0]), S(a[1]), S(a[2]), S(a[3]), a[4]);
        }
        else if (node is JsonObject o)
            (joinRef, @ref, topic, @event, payload) = (S(o["join_ref"]), S(o["ref"]), S(o["topic"]), S(o["event"]), o["payload"]);
        else
        {
            log.Write(new JsonObject { ["kind"] = "ws", ["dir"] = "in", ["path"] = c.Path, ["socket"] = c.Id, ["unreadable"] = text });
            return;
        }
        Log(c, "in", topic, @event, @ref, payload);
        topic ??= "";

        if (@event == "phx_reply" || (@ref?.StartsWith("srv-") ?? false))
        {
            lock (replies) replies.Add(new JsonObject { ["ref"] = @ref, ["topic"] = topic, ["event"] = @event, ["payload"] = payload?.DeepClone() });
            return;
        }
        if (topic == "phoenix" && @event == "heartbeat")
        {
            await Reply(c, topic, @ref, joinRef, "ok", new JsonObject());
            return;
        }
        if (@event == "phx_join")
        {
            var response = c.Kind == "chat" ? ChatJoin(c, topic) : new JsonObject();
            if (response == null) { await Reply(c, topic, @ref, joinRef, "error", new JsonObject { ["reason"] = "unauthorized" }); return; }
            lock (c) c.Topics[topic] = joinRef ?? @ref;
            await Reply(c, topic, @ref, joinRef, "ok", response);
            return;
        }
        bool joined;
        lock (c) joined = c.Topics.ContainsKey(topic);
        if (!joined) { await Reply(c, topic, @ref, joinRef, "error", new JsonObject { ["reason"] = "unmatched topic" }); return; }
        if (@event == "phx_leave")
        {
            await Reply(c, topic, @ref, joinRef, "ok", new JsonObject());
            lock (c) c.Topics.Remove(topic);
            return;
        }
        if (c.Kind == "realtime") { await Reply(c, topic, @ref, joinRef, "ok", new JsonObject()); return; }

        var given = payload as JsonObject ?? new JsonObject();
        switch (@event)
        {
            case "message": // {interaction_id, content, local_id} -> {"id", "interaction_id"} of the stored message
                given.Remove("interaction_id");
                var stored = state.AddMessage(topic, given);
                await Reply(c, topic, @ref, joinRef, "ok", new JsonObject { ["id"] = stored["id"]!.DeepClone(), ["interaction_id"] = stored["interaction_id"]!.DeepClone() });
                break;
            case "get_messages_after": // {interaction_id, limit, after_id?} -> ok, then each stored message after that id as a "message" event
                var messages = state.Messages(topic, L(given["after_id"]) ?? 0, (int)(L(given["limit"]) ?? 100));
                await Reply(c, topic, @ref, joinRef, "ok", new JsonObject { ["interaction_id"] = state.Interaction(topic) });
                foreach (var m in messages)
                    await Send(c, topic, "message", null, m?.DeepClone());
                break;
            default:
                await Reply(c, topic, @ref, joinRef, "error", new JsonObject { ["reason"] = "unmatched event" });
                break;
        }
    }

    // Join of account:asset:{account}:{asset} by the owner of the token: the interaction and its last messages
    JsonObject? ChatJoin(PhoenixClient c, string topic)
    {
        if (c.ChatOwner is not { } owner || topic != $"account:asset:{owner.Account}:{owner.Asset}") return null;
        var messages = state.Messages(topic, 0, 50);
        return new JsonObject
        {
            ["interaction_id"] = state.Interaction(topic), ["messages"] = messages, ["page_size"] = 50,
            ["page_start_id"] = messages.FirstOrDefault()?["id"]?.DeepClone(), ["page_end_id"] = messages.LastOrDefault()?["id"]?.DeepClone(),
            ["asset_last_read_at"] = null,
        };
    }

    // POST /_stub/chat/push {topic?, event: message|typing|archive, payload}: a "message" is stored with the ids the stand-in assigns
    public async Task<JsonObject> PushChat(string? topic, string @event, JsonNode? payload)
    {
        var sent = new JsonArray();
        foreach (var (c, t) in Joined("chat", topic))
        {
            var p = @event == "message" ? state.AddMessage(t, payload as JsonObject ?? new JsonObject()) : payload?.DeepClone();
            await Send(c, t, @event, null, p);
            sent.Add(new JsonObject { ["socket"] = c.Id, ["topic"] = t, ["payload"] = p?.DeepClone() });
        }
        return new JsonObject { ["sent"] = sent.Count, ["pushes"] = sent };
    }

    // POST /_stub/realtime/push {topic?, event, payload}: sent with ref "srv-N"; what comes back with that ref is kept
    public async Task<JsonObject> PushRealtime(string? topic, string @event, JsonNode? payload)
    {
        var @ref = $"srv-{Interlocked.Increment(ref pushSeq)}";
        var sent = 0;
        foreach (var (c, t) in Joined("realtime", topic))
        {
            await Send(c, t, @event, @ref, payload?.DeepClone());
            sent++;
        }
        return new JsonObject { ["ref"] = @ref, ["sent"] = sent };
    }

    public JsonArray Replies(string? @ref)
    {
        lock (replies)
            return new JsonArray(replies.Where(r => @ref == null || S(r["ref"]) == @ref).Select(r => (JsonNode)r.DeepClone()).ToArray());
    }

    List<(PhoenixClient, string)> Joined(string kind, string? topic)
    {
        lock (clients)
            return clients.Where(c => c.Kind == kind)
                .SelectMany(c => { lock (c) return c.Topics.Keys.Where(t => topic == null || t == topic).Select(t => (c, t)).ToList(); })
                .ToList();
    }

    Task Reply(PhoenixClient c, string topic, string? @ref, string? joinRef, string status, JsonNode response) =>
        Send(c, topic, "phx_reply", @ref, new JsonObject { ["status"] = status, ["response"] = response }, joinRef);

    async Task Send(PhoenixClient c, string topic, string @event, string? @ref, JsonNode? payload, string? joinRef = null)
    {
        Log(c, "out", topic, @event, @ref, payload);
        if (joinRef == null) lock (c) c.Topics.TryGetValue(topic, out joinRef);
        JsonNode frame = c.ArrayForm
            ? new JsonArray(joinRef, @ref, topic, @event, payload)
            : new JsonObject { ["topic"] = topic, ["event"] = @event, ["payload"] = payload, ["ref"] = @ref };
        var bytes = Encoding.UTF8.GetBytes(frame.ToJsonString());
        await c.SendLock.WaitAsync();
        try
        {
            if (c.Socket.State == WebSocketState.Open)
                await c.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException) { }
        finally { c.SendLock.Release(); }
    }

    void Log(PhoenixClient c, string dir, string? topic, string? @event, string? @ref, JsonNode? payload) =>
        log.Write(new JsonObject
        {
            ["kind"] = "ws", ["dir"] = dir, ["path"] = c.Path, ["socket"] = c.Id, ["topic"] = topic, ["event"] = @event,
            ["ref"] = @ref, ["payload"] = payload?.DeepClone(),
        });
}
