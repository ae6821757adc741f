using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Autofac;
using Brinefen.Agent.IPC.NamedPipe;
using Brinefen.Agent.IPC.NamedPipe.Json;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Contracts.Desktop.Messages;
using EvroBex.Contracts.Desktop.Messages.Cli;
using EvroBex.Contracts.Models;
using EvroBex.Contracts.Models.Chat;
using EvroBex.Core.Config;
using EvroBex.Core.DesktopMessaging;
using EvroBex.Core.IPC;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;
using EvroBex.Svc.Services;
using EvroBex.Svc.Services.ActionQueue;
using EvroBex.Svc.Services.Backoff;
using EvroBex.Svc.Services.Alerts;
using EvroBex.Svc.Services.Chat;
using EvroBex.Svc.Services.Infrastructure;
using EvroBex.Svc.Services.SystemState;
using EvroBex.Tools.Time;
using Serilog;
using Serilog.Core;

namespace EvroBex.Tests;

/// <summary>The agent service's pipes, device setup, backend pieces, channels and action queue, joined as HostedService registers them.</summary>
public class SvcTests
{
    // Pipes get a name of their own (through the pipe-server factory), so that runs on this machine do not meet
    private readonly string _pipePrefix = $"t{Guid.NewGuid():N}"[..9] + ".";

    internal IContainer Build(TestEnvironment env, bool cli = false, Action<ContainerBuilder> more = null)
    {
        var builder = new ContainerBuilder();
        builder.RegisterInstance(env).As<IEnvironment>().As<ISettingsPathEnvironment>().ExternallyOwned();
        builder.RegisterInstance(Logger.None).As<ILogger>();
        builder.RegisterInstance(MacOsProcessTools.Default).As<IProcessTools>();
        builder.RegisterInstance(FileSystemTools.Default).As<IFileSystemTools>();
        builder.RegisterType<UiManagerService>().As<IUiManagerServiceBase>().SingleInstance();
        builder.RegisterType<LogDumperManagerService>().As<ILogDumperManagerService>().SingleInstance();
        builder.RegisterType<SetupService>().SingleInstance();
        builder.RegisterType<FilePusher>().As<IFilePusher>().SingleInstance();
        builder.RegisterType<BackendApi>().As<IBackendApi>().SingleInstance();
        builder.RegisterType<TicketsService>().As<IDesktopMessageHandler>().SingleInstance();
        builder.RegisterType<InstanceSummaryService>().As<IInstanceSummaryService>().SingleInstance();
        builder.RegisterType<UninstallService>().As<IUninstallService>().As<IDesktopMessageHandler>().SingleInstance();
        builder.RegisterType<SystemStateService>().As<ISystemStateService>().SingleInstance();
        builder.RegisterType<StateConfigService>().As<IStateConfigService>().As<IStateConfig>().SingleInstance();
        builder.RegisterType<DeviceConfigService>().As<IDeviceConfigService>().As<IDeviceConfig>().SingleInstance();
        builder.RegisterType<EndpointConfigService>().As<IEndpointConfigService>().As<IEndpointConfig>().SingleInstance();
        builder.RegisterType<ChatDesktopMessageHandler>().As<IDesktopMessageHandler>();
        builder.RegisterType<SystemStateDesktopMessageHandler>().As<IDesktopMessageHandler>();
        builder.RegisterType<FullDiskPermissions>().As<IFullDiskPermissions>().As<IDesktopMessageHandler>().SingleInstance();
        if (cli)
            builder.RegisterType<CliManagerService>().AutoActivate().SingleInstance();
        builder.RegisterType<MacosPermissionsService>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterIpc();
        builder.RegisterType<SystemTime>().As<ITime>().SingleInstance();
        builder.RegisterType<ChatChannel>().As<IChatChannel>().SingleInstance();
        builder.RegisterType<ExponentialBackoff>();
        builder.RegisterType<RealtimeChannel>().SingleInstance();
        builder.RegisterType<ActionQueueService>().As<IActionQueueService>().SingleInstance();
        var consumerContainer = new ConsumerContainer { Logger = Logger.None };
        builder.RegisterInstance(consumerContainer).As<IConsumerResolver>().SingleInstance();
        consumerContainer.RegisterAllConsumersFromAssembly(builder, typeof(RealtimeChannel).Assembly);
        // Not this plist at /Library/Preferences; the scheduler is a test double where a test does not register the real one
        builder.RegisterType<ComputerUuid>().As<IComputerUuidService>().SingleInstance();
        builder.RegisterType<AlertStorage>().As<IAlertStorage>().SingleInstance();
        builder.RegisterType<Scheduler>().As<ISchedulerService>().SingleInstance();
        PipesWithPrefix(builder);
        more?.Invoke(builder); // the parts of other issues, registered after (so over) the test doubles above
        var container = consumerContainer.Container = builder.Build();
        container.Resolve<IStateConfigService>().Initialize();
        container.Resolve<IDeviceConfigService>().Initialize();
        container.Resolve<IEndpointConfigService>().Initialize();
        return container;
    }

    private void PipesWithPrefix(ContainerBuilder builder)
    {
        builder.Register<NamedPipeServer<DesktopMessageTypes>.Factory>(c =>
        {
            var ctx = c.Resolve<IComponentContext>();
            return name => new NamedPipeServer<DesktopMessageTypes>(_pipePrefix + name, Logger.None, ctx.Resolve<IMessageFactory>(), ctx.Resolve<IIpcSettings>());
        });
        builder.Register<NamedPipeServer<CliMessageTypes>.Factory>(c =>
        {
            var ctx = c.Resolve<IComponentContext>();
            return name => new NamedPipeServer<CliMessageTypes>(_pipePrefix + name, Logger.None, ctx.Resolve<IMessageFactory>(), ctx.Resolve<IIpcSettings>());
        });
    }

    internal static TestEnvironment NewDevice(BackendFixture backend, string deviceUuid = "dev-1")
    {
        var env = new TestEnvironment();
        backend.WriteEndpoints(env);
        if (deviceUuid != null)
            File.WriteAllText(Path.Combine(env.SettingsPath, "device.json"), $"{{\"DeviceUuid\":\"{deviceUuid}\"}}");
        return env;
    }

    private NamedPipeClient<T> Client<T>(string name) where T : Enum =>
        new(_pipePrefix + name, Logger.None, new JsonMessageFactory(), new IPCSettingsMac());

    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }

    private static JsonNode Stub(BackendFixture backend, string path, JsonObject body = null)
    {
        using var http = new HttpClient();
        var response = body == null
            ? http.GetStringAsync(backend.Url + path).Result
            : http.PostAsync(backend.Url + path, new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
        return JsonNode.Parse(response);
    }

    /// <summary>The last request to <paramref name="path" /> carried these fields</summary>
    private static void Sent(BackendFixture backend, string path, string fields)
    {
        var body = backend.Requests(path).Last()["body"]!;
        foreach (var (key, value) in JsonNode.Parse(fields)!.AsObject())
            Assert.Equal(value!.ToJsonString(), body[key]?.ToJsonString());
    }

    /// <summary>A UI on the service's pipe of a user, registered: what it gets; screenshot and can-record-screen answered</summary>
    private async Task<(NamedPipeClient<DesktopMessageTypes>, ConcurrentQueue<MessageBase<DesktopMessageTypes>>)> ConnectUi(IContainer container)
    {
        container.Resolve<IUiManagerServiceBase>().Initialize();
        // one pipe per user of the user list (dscl stand-in: uid over 500)
        string[] pipes = [];
        for (var i = 0; i < 100 && pipes.Length == 0; i++, await Task.Delay(100))
            pipes = Directory.GetFiles("/tmp/brinefen", _pipePrefix + "com.brinefen.svc.*");
        Assert.NotEmpty(pipes);
        var ui = Client<DesktopMessageTypes>(Path.GetFileName(pipes[0])[_pipePrefix.Length..]);
        var received = new ConcurrentQueue<MessageBase<DesktopMessageTypes>>();
        ui.MessageReceived += async (_, m) =>
        {
            received.Enqueue(m);
            if (m.Type == DesktopMessageTypes.Screenshot)
                await ui.SendMessage(m.Type, new ScreenshotResponse { Image = [1, 2, 3] }, m.MessageId);
            if (m.Type == DesktopMessageTypes.CanRecordScreen)
                await ui.SendMessage(m.Type, new CanRecordScreenResponse { CanRecordScreen = true }, m.MessageId);
        };
        Assert.True(ui.Initialize());
        var registration = await ui.SendMessageAndWaitResponse<UiProcessRegistration>(DesktopMessageTypes.ProcessRegistration,
            new UiProcessRegistration { Username = "alice" }, null, TimeSpan.FromSeconds(10));
        Assert.Equal("alice", registration.Username);
        return (ui, received);
    }

    private static T First<T>(ConcurrentQueue<MessageBase<DesktopMessageTypes>> received, DesktopMessageTypes type, int skip = 0) =>
        received.Where(m => m.Type == type).Skip(skip).First().To<T>();

    [Fact]
    public async Task UiPipe_RegistrationIsEchoed_AndTheConfigurationCarriesTheInstanceSummary_AndAFailedRegistrationIsNotTheLast()
    {
        using var backend = new BackendFixture();
        using var env = NewDevice(backend);
        using var container = Build(env);
        var (ui, received) = await ConnectUi(container);
        using var _ = ui;

        await ui.SendMessage(DesktopMessageTypes.RequestBrinefenConfiguration, new { });
        await Until(() => received.Any(m => m.Type == DesktopMessageTypes.BrinefenConfigurationUpdated));

        var sent = First<BrinefenConfigurationUpdated>(received, DesktopMessageTypes.BrinefenConfigurationUpdated);
        Assert.Equal("alice", container.Resolve<IStateConfig>().LastUser);
        Assert.Equal("dev-1", sent.Configuration.Uuid);
        Assert.Equal("shop", sent.Configuration.InstanceSummary.Shop.SubDomain);
        Assert.Equal("dev-1", backend.Requests("/device_api/sync_device").Single()["query"]!["device_uuid"]!.ToString());

        // A registration that fails is logged, and the next one is served
        await ui.SendMessage(DesktopMessageTypes.ProcessRegistration, null); // a registration without its body
        var registration = await ui.SendMessageAndWaitResponse<UiProcessRegistration>(DesktopMessageTypes.ProcessRegistration,
            new UiProcessRegistration { Username = "bob" }, null, TimeSpan.FromSeconds(10));
        Assert.Equal("bob", registration.Username);
        Assert.Equal("bob", container.Resolve<IStateConfig>().LastUser);
    }

    [Fact]
    public async Task Realtime_ScriptCommandRunsTheScript_AndItsResultIsTheReply()
    {
        using var backend = new BackendFixture();
        using var env = NewDevice(backend);
        using var container = Build(env);
        var script = Path.Combine(env.BrinefenMspRootPath, "script.sh");
        File.WriteAllText(script, "echo ran\necho oops >&2\nexit 3\n");
        await container.Resolve<RealtimeChannel>().Initialize().WaitAsync(TimeSpan.FromSeconds(30));

        var push = Stub(backend, "/_stub/realtime/push", new JsonObject
        {
            ["topic"] = "device:dev-1", ["event"] = "MacosBashScriptExecution", ["payload"] = new JsonObject { ["Path"] = script, ["Title"] = "t" }
        });
        JsonNode reply = null;
        await Until(() => (reply = Stub(backend, $"/_stub/realtime/replies?ref={push["ref"]}").AsArray().FirstOrDefault()) != null);

        Assert.Equal(1, (int)push["sent"]!);
        Assert.Equal("ran\noops", reply["payload"]!["output"]!.ToString());
        Assert.Equal(3, (int)reply["payload"]!["exitCode"]!);
    }

    [Fact]
    public async Task ActionQueue_RunsAQueuedScriptAndSync_AndReportsEachWithTheNextPoll()
    {
        using var backend = new BackendFixture();
        using var env = NewDevice(backend);
        using var container = Build(env);
        Stub(backend, "/_stub/action_queue", new JsonObject
        {
            ["name"] = "run_script", ["parameters"] = JsonNode.Parse(
                """{"script_id":5,"script_name":"hello","script_body":"echo hello\nexit 2","script_run_as":"logged_in_user","script_max_run_minutes":1}""")
        });
        Stub(backend, "/_stub/action_queue", new JsonObject { ["name"] = "sync" });

        await container.Resolve<IActionQueueService>().CheckActionQueue();

        Sent(backend, "/device_api/script_output", """{"Output":"hello","ExitCode":2}""");
        var polls = backend.Requests("/device_api/device/action_queue").Select(r => r["body"]!).ToList();
        Assert.Equal(3, polls.Count);
        Assert.Null(polls[0]["completed_action_id"]);
        Assert.Equal(1, (int)polls[1]["completed_action_id"]!);
        Assert.Equal(2, (int)polls[1]["result"]!["ExitCode"]!);
        Assert.Equal(2, (int)polls[2]["completed_action_id"]!);
        Assert.Equal(1, ((Scheduler)container.Resolve<ISchedulerService>()).ForcedSyncs);
    }

    [Fact]
    public async Task Chat_AMessageFromTheUiReachesTheChatSocket_AndAPushedOneReachesTheUi()
    {
        using var backend = new BackendFixture(https: true);
        using var env = NewDevice(backend);
        using var container = Build(env);
        var (ui, received) = await ConnectUi(container);
        using var _ = ui;

        await ui.SendMessage(DesktopMessageTypes.ChatInitialize, new { });
        await Until(() => container.Resolve<IChatChannel>().IsConnected);
        var sent = await ui.SendMessageAndWaitResponse<ChatSendMessageResponse>(DesktopMessageTypes.ChatSendMessage,
            new ChatSendMessageRequest { Message = "hello" }, null, TimeSpan.FromSeconds(10));
        Stub(backend, "/_stub/chat/push", new JsonObject { ["event"] = "message", ["payload"] = new JsonObject { ["content"] = "hi from the shop" } });
        await Until(() => received.Any(m => m.Type == DesktopMessageTypes.ChatMessageReceived));

        Assert.Equal("hi from the shop", First<ChatMessageReceived>(received, DesktopMessageTypes.ChatMessageReceived).Message.Content);
        Assert.Equal("hello", sent.Message.Content);
        var ws = backend.Requests("/chat/socket/websocket").Where(r => r["kind"]!.ToString() == "ws")
            .Select(r => (Line: $"{r["dir"]} {r["event"]} {r["topic"]}", Ref: r["ref"]?.ToString(), Payload: r["payload"])).ToList();
        var heartbeat = ws.First(w => w.Line == "in heartbeat phoenix").Ref;
        Assert.Contains(ws, w => w.Line == "out phx_reply phoenix" && w.Ref == heartbeat);
        Assert.Contains(ws, w => w.Line.StartsWith("in phx_join account:asset:"));
        var message = ws.Single(w => w.Line.StartsWith("in message "));
        Assert.Equal("hello", message.Payload!["content"]!.ToString());
        Assert.Equal(sent.Message.Id, (int)ws.Single(w => w.Line.StartsWith("out phx_reply ") && w.Ref == message.Ref).Payload!["response"]!["id"]!);

        // Closed and opened again as the UI's ChatService does it: the history reaches the UI again
        await ui.SendMessage(DesktopMessageTypes.ChatClose, new { });
        await Until(() => !container.Resolve<IChatChannel>().IsConnected);
        await ui.SendMessage(DesktopMessageTypes.ChatInitialize, new { });
        await ui.SendMessage(DesktopMessageTypes.ChatArchive, new { });
        await Until(() => received.Count(m => m.Type == DesktopMessageTypes.ChatMessageReceived) == 3);
        Assert.Equal(["hello", "hi from the shop"], received.Where(m => m.Type == DesktopMessageTypes.ChatMessageReceived).Skip(1)
            .Select(m => m.To<ChatMessageReceived>().Message.Content));
    }

    /// <summary>A chat server of the test's own on a free loopback port, made the chat URL: <paramref name="serve"/> gets its first websocket</summary>
    private static HttpListener ChatServer(EndpointConfigService endpoints, Func<HttpListener, WebSocket, Task> serve)
    {
        var port = BackendFixture.FreePort();
        var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        _ = Task.Run(async () => await serve(server, (await (await server.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket));
        endpoints.ChatUrl = $"ws://127.0.0.1:{port}/chat/socket";
        return server;
    }

    [Fact]
    public async Task Chat_AJoinLeftUnanswered_IsJoinedAgainOnTheNextAttempt()
    {
        using var backend = new BackendFixture(https: true);
        using var env = NewDevice(backend);
        using var container = Build(env);
        var endpoints = (EndpointConfigService)container.Resolve<IEndpointConfigService>();
        var chatUrl = endpoints.ChatUrl;
        var accepted = new TaskCompletionSource();
        using var slow = ChatServer(endpoints, async (_, socket) => // a chat server that answers heartbeats, not the join
        {
            accepted.SetResult();
            var buffer = new byte[4096];
            for (WebSocketReceiveResult r; (r = await socket.ReceiveAsync(buffer, default)).Count > 0;)
                if (Encoding.UTF8.GetString(buffer, 0, r.Count).Contains("\"heartbeat\""))
                    await socket.SendAsync(buffer.AsMemory(0, r.Count), WebSocketMessageType.Text, true, default); // same ref: the reply
        });

        var initialize = container.Resolve<IChatChannel>().Initialize();
        await accepted.Task.WaitAsync(TimeSpan.FromSeconds(30));
        endpoints.ChatUrl = chatUrl; // the next attempt at the stand-in
        await initialize.WaitAsync(TimeSpan.FromSeconds(60));

        Assert.Contains(backend.Requests("/chat/socket"), r => (string)r["event"] == "phx_join");
    }

    [Fact]
    public async Task Chat_AConnectionDroppedByTheServer_IsJoinedAgainAtOnce()
    {
        using var backend = new BackendFixture(https: true);
        using var env = NewDevice(backend);
        using var container = Build(env);
        var endpoints = (EndpointConfigService)container.Resolve<IEndpointConfigService>();
        var chatUrl = endpoints.ChatUrl;
        var drop = new TaskCompletionSource();
        using var dropping = ChatServer(endpoints, async (server, socket) => // a chat server that answers all, then drops the connection
        {
            _ = drop.Task.ContinueWith(_ => server.Abort()); // its connections closed
            var buffer = new byte[4096];
            for (WebSocketReceiveResult r; (r = await socket.ReceiveAsync(buffer, default)).Count > 0;)
            {
                var message = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, r.Count))!;
                var reply = new JsonObject { ["topic"] = message["topic"]!.ToString(), ["event"] = "phx_reply", ["ref"] = message["ref"]!.ToString(),
                    ["payload"] = new JsonObject { ["status"] = "ok", ["response"] = new JsonObject { ["interaction_id"] = 1 } } };
                await socket.SendAsync(Encoding.UTF8.GetBytes(reply.ToJsonString()), WebSocketMessageType.Text, true, default);
            }
        });
        var chat = container.Resolve<IChatChannel>();
        await chat.Initialize().WaitAsync(TimeSpan.FromSeconds(30));
        endpoints.ChatUrl = chatUrl; // the reconnect at the stand-in

        drop.SetResult();

        // at once, not when the next heartbeat (in 30 s) finds the socket gone
        await Until(() => backend.Requests("/chat/socket").Any(r => (string)r["event"] == "phx_join"));
        await Until(() => chat.IsConnected);
    }

    // CLI verbs, as a user runs them: the CLI's parser and pipe client, the service's CliManagerService
    private async Task<IContainer> StartCli(TestEnvironment env)
    {
        var container = Build(env, cli: true);
        await container.Resolve<IBackendApi>().Initialize().WaitAsync(TimeSpan.FromSeconds(30));
        return container;
    }

    private async Task<string> Cli(TestEnvironment env, params string[] args)
    {
        await Task.Delay(300); // the time a CLI process takes to start: the service opens its pipe again after each client
        return await CliTests.RunCli(env, _pipePrefix, new StringWriter(), args);
    }

    [Fact]
    public async Task Service_StartsAsProgramRunsIt_AndServesTheCliAndItsPeriodicWork()
    {
        using var backend = new BackendFixture(https: true);
        using var env = NewDevice(backend);
        EvroBex.Svc.HostedService.ConfigureContainer = builder =>
        {
            builder.RegisterInstance(env).As<IEnvironment>().As<ISettingsPathEnvironment>().ExternallyOwned();
            builder.RegisterType<ComputerUuid>().As<IComputerUuidService>().SingleInstance();
            PipesWithPrefix(builder);
        };
        using var service = new EvroBex.Svc.HostedService();
        try
        {
            await service.StartAsync(default).WaitAsync(TimeSpan.FromMinutes(2));
        }
        finally
        {
            EvroBex.Svc.HostedService.ConfigureContainer = null;
        }

        Assert.Contains("(rmm-alert): success", await Cli(env, "rmm-alert", "--category", "disk", "--body", "disk is full"));
        Sent(backend, "/device_api/rmm_alert", """{"device_uuid":"dev-1","trigger":"disk"}""");
        await Until(() => backend.Requests("/device_api/device").Any(r => (string)r["method"] == "PUT")); // the forced full sync
        Assert.Contains(backend.Requests("/freebird/"), r => (string)r["event"] == "phx_join");
    }

    [Fact]
    public async Task Cli_Alerts()
    {
        using var backend = new BackendFixture(https: true);
        using var env = NewDevice(backend);
        using var container = await StartCli(env);

        Assert.Contains("(rmm-alert): success", await Cli(env, "rmm-alert", "--category", "disk", "--body", "disk is full"));
        Sent(backend, "/device_api/rmm_alert", """{"device_uuid":"dev-1","trigger":"disk","description":"disk is full"}""");
        Assert.Contains("(close-rmm-alert): success", await Cli(env, "close-rmm-alert", "--category", "disk", "--close-alert-ticket"));
        Sent(backend, "/rmm_alerts/clear_alert", """{"device_uuid":"dev-1","category":"disk","close_alert_and_ticket":true}""");
    }

    [Fact]
    public async Task Cli_ActivityAndMessages()
    {
        using var backend = new BackendFixture(https: true);
        using var env = NewDevice(backend);
        using var container = await StartCli(env);
        var (ui, received) = await ConnectUi(container);
        using var _ = ui;

        Assert.Contains("(log-activity): success", await Cli(env, "log-activity", "--message", "backup done", "--event-name", "backup"));
        Sent(backend, "/rmm_alerts/log_activity", """{"device_uuid":"dev-1","message":"backup done","activity_type":"custom_script_activity","event":"backup"}""");
        Assert.Contains("(broadcast-message): success", await Cli(env, "broadcast-message", "--title", "Note", "--message", "reboot at 5", "--log-activity"));
        Sent(backend, "/rmm_alerts/log_activity", """{"activity_type":"broadcast_message","event":"sent"}""");
        Assert.Contains("(send-email): success", await Cli(env, "send-email", "--to", "a@shop.test", "--subject", "Hi", "--body", "text"));
        Sent(backend, "/emails/send_adhoc_email", """{"device_uuid":"dev-1","to":"a@shop.test","subject":"Hi","body":"text"}""");
        Assert.Contains("(display-alert): success", await Cli(env, "display-alert", "--message", "hello"));

        await Until(() => received.Count(m => m.Type == DesktopMessageTypes.Popup) == 2);
        var broadcast = First<PopupUiMessage>(received, DesktopMessageTypes.Popup);
        Assert.Equal(("Note", "reboot at 5"), (broadcast.Title, broadcast.Message));
        Assert.Equal("hello", First<PopupUiMessage>(received, DesktopMessageTypes.Popup, 1).Message);
    }

    [Fact]
    public async Task Cli_Tickets()
    {
        using var backend = new BackendFixture(https: true);
        using var env = NewDevice(backend);
        using var container = await StartCli(env);

        var created = await Cli(env, "create-brinefen-ticket", "--subject", "Printer", "--issue-type", "Hardware");
        Assert.Contains("(create-brinefen-ticket): success", created);
        Assert.Contains("\"Number\":1001", created); // the ticket the stand-in created
        Sent(backend, "/api/brinefen_device/tickets", """{"uuid":"dev-1","status":"New","subject":"Printer","problem_type":"Hardware"}""");
        Assert.Contains("(create-brinefen-ticket-comment): success",
            await Cli(env, "create-brinefen-ticket-comment", "--ticket-id-or-number", "1001", "--subject", "Note", "--body", "toner", "--hidden"));
        Sent(backend, "/tickets/1001/add_comment", """{"device_uuid":"dev-1","comment":"toner","subject":"Note","hidden":"1","do_not_email":"0"}""");
        Assert.Contains("(create-brinefen-ticket-timer-entry): success", await Cli(env, "create-brinefen-ticket-timer-entry", "--ticket-id-or-number", "1001",
            "--start-time", "2026-01-02 10:00", "--duration-minutes", "30", "--notes", "fixed", "--charge-time"));
        Sent(backend, "/tickets/1001/add_timer_entry", """{"start_time":"2026-01-02 10:00","duration_mins":30,"notes":"fixed","charge_time":"true"}""");
        Assert.Contains("(update-brinefen-ticket): success", await Cli(env, "update-brinefen-ticket", "--ticket-id-or-number", "1001", "--status", "Resolved"));
        Sent(backend, "/tickets/1001", """{"device_uuid":"dev-1","status":"Resolved"}""");
        Assert.Equal("PUT", backend.Requests("/tickets/1001").Last()["method"]!.ToString());
    }

    [Fact]
    public async Task Cli_FilesAndFields()
    {
        using var backend = new BackendFixture(https: true);
        using var env = NewDevice(backend);
        using var container = await StartCli(env);
        var (ui, _) = await ConnectUi(container);
        using var __ = ui;
        var file = Path.Combine(env.BrinefenMspRootPath, "report.txt");
        File.WriteAllText(file, "the report");

        Assert.Contains("(upload-file): success", await Cli(env, "upload-file", "--file-path", file));
        Sent(backend, "/files/upload_file_from_url", """{"device_uuid":"dev-1","filename":"report.txt"}""");
        using (var http = new HttpClient()) // stored at the file pusher, posted with its URL
            Assert.Equal("the report", await http.GetStringAsync(backend.Requests("/files/upload_file_from_url").Last()["body"]!["link"]!.ToString()));
        Assert.Contains("(set-asset-field): success", await Cli(env, "set-asset-field", "--name", "Owner", "--value", "QWxpY2U="));
        Sent(backend, "/custom_fields/set_asset_field", """{"device_uuid":"dev-1","name":"Owner","value":"QWxpY2U="}""");
        Assert.Contains("(get-screen-capture): success", await Cli(env, "get-screen-capture", "--file-name", file + ".jpg"));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(file + ".jpg")); // the picture the UI sent
    }

    [Fact]
    public async Task Cli_Permissions()
    {
        using var backend = new BackendFixture();
        using var env = NewDevice(backend);
        using var container = await StartCli(env);
        var (ui, received) = await ConnectUi(container);
        using var _ = ui;

        var status = await Cli(env, "permissions");
        var tcc = "/Library/Application Support/com.apple.TCC"; // full disk access: the service can list it (a run may have left a TCC.db)
        var fullDisk = Directory.Exists(tcc) && Directory.GetFiles(tcc).Length > 0 ? "true" : "false";
        Assert.Contains("{\"ScreenRecord\":true,\"FullDiskAccess\":" + fullDisk + "}", status); // ScreenRecord: the UI's answer
        Assert.Contains("(permissions): success", status);
        Assert.Contains("(permissions): success", await Cli(env, "permissions", "--show-dialog"));
        await Until(() => received.Any(m => m.Type == DesktopMessageTypes.PermissionsDialog));
    }

    [Fact]
    public async Task SetupService_CreatesTheDeviceFromTheSetupData_AndStoresItsId()
    {
        using var backend = new BackendFixture();
        using var env = NewDevice(backend, deviceUuid: null);
        File.WriteAllText(Path.Combine(env.SettingsPath, "setupdata.json"), "{\"ShopKey\":\"shop-key\",\"CustomerId\":5,\"FolderId\":7,\"EnableSetupUI\":false}");
        using var container = Build(env);

        var setup = container.Resolve<SetupService>().Initialize(); // the first policy lookup fails: that attempt creates no device
        await Until(() => backend.Requests("installers/policy_id.json").Count > 0);
        File.WriteAllText(Path.Combine(backend.Data, "policy_id.json"), "{\"policy_id\": 42}");
        await setup.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(2, backend.Requests("installers/policy_id.json").Count);
        var request = backend.Requests("/device_api/device").Single()["body"]!;
        Assert.Equal("shop-key", request["shop_api_key"]!.ToString());
        Assert.Equal(42, (int)request["device"]!["policy_id"]!);
        var stored = File.ReadAllText(Path.Combine(env.SettingsPath, "device.json"));
        var deviceUuid = container.Resolve<IDeviceConfig>().DeviceUuid;
        Assert.False(string.IsNullOrEmpty(deviceUuid));
        Assert.Contains(deviceUuid, stored);
        Assert.NotNull(container.Resolve<IComputerUuidService>().Uuid);
    }

    [Fact]
    public async Task InstanceSummary_IsFetchedAndCached_AndReadBackWhenTheBackendIsDown()
    {
        var backend = new BackendFixture();
        using var env = NewDevice(backend);
        using (var container = Build(env))
        {
            var service = container.Resolve<IInstanceSummaryService>();
            await service.GetInstanceSummary();
            var summary = await service.GetInstanceSummary(forceReload: true); // saved twice: the cache is replaced, not appended to
            Assert.Equal("shop", summary.Shop.SubDomain);
            Assert.True(File.Exists(new Uri(summary.Shop.BrandingIcon).LocalPath)); // branding downloaded to the resources
        }

        backend.Dispose();
        using (var container = Build(env))
        {
            var summary = await container.Resolve<IInstanceSummaryService>().GetInstanceSummary();
            Assert.Equal("shop", summary.Shop.SubDomain);
            Assert.Equal("Stand-in Customer", summary.Device.CustomerName);
        }
    }

    private class ComputerUuid : IComputerUuidService
    {
        public string Uuid { get; set; }
    }

    private class Scheduler : ISchedulerService
    {
        public int ForcedSyncs;
        public Task Initialize() => Task.CompletedTask;

        public Task ForceFullSync()
        {
            ForcedSyncs++;
            return Task.CompletedTask;
        }
    }
}
