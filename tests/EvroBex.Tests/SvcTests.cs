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
using EvroBex.Svc.Services.Alerts;
using EvroBex.Svc.Services.Chat;
using EvroBex.Svc.Services.Phoenix;
using EvroBex.Svc.Services.SystemState;
using Serilog;
using Serilog.Core;

namespace EvroBex.Tests;

/// <summary>The agent service's pipes, device setup and backend pieces, joined as HostedService registers them.</summary>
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
        // Not this plist at /Library/Preferences; the chat channel comes with a later issue
        builder.RegisterType<ComputerUuid>().As<IComputerUuidService>().SingleInstance();
        builder.RegisterType<NoChat>().As<IChatChannel>().SingleInstance();
        builder.RegisterType<AlertStorage>().As<IAlertStorage>().SingleInstance();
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
        more?.Invoke(builder); // the parts of later issues, registered after (so over) the stand-ins above
        var container = builder.Build();
        container.Resolve<IStateConfigService>().Initialize();
        container.Resolve<IDeviceConfigService>().Initialize();
        container.Resolve<IEndpointConfigService>().Initialize();
        return container;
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

    [Fact]
    public async Task UiPipe_RegistrationIsEchoed_AndTheConfigurationCarriesTheInstanceSummary()
    {
        using var backend = new BackendFixture();
        using var env = NewDevice(backend);
        using var container = Build(env);
        container.Resolve<IUiManagerServiceBase>().Initialize();

        // one pipe per user of the user list (dscl stand-in: uid over 500)
        string[] pipes = [];
        for (var i = 0; i < 100 && pipes.Length == 0; i++, await Task.Delay(100))
            pipes = Directory.GetFiles("/tmp/brinefen", _pipePrefix + "com.brinefen.svc.*");
        Assert.NotEmpty(pipes);
        using var ui = Client<DesktopMessageTypes>(Path.GetFileName(pipes[0])[_pipePrefix.Length..]);
        var configuration = new TaskCompletionSource<BrinefenConfigurationUpdated>();
        ui.MessageReceived += (_, m) =>
        {
            if (m.Type == DesktopMessageTypes.BrinefenConfigurationUpdated)
                configuration.TrySetResult(m.To<BrinefenConfigurationUpdated>());
        };
        Assert.True(ui.Initialize());

        var registration = await ui.SendMessageAndWaitResponse<UiProcessRegistration>(DesktopMessageTypes.ProcessRegistration,
            new UiProcessRegistration { Username = "alice" }, null, TimeSpan.FromSeconds(10));
        await ui.SendMessage(DesktopMessageTypes.RequestBrinefenConfiguration, new { });
        var sent = await configuration.Task.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Equal("alice", registration.Username);
        Assert.Equal("alice", container.Resolve<IStateConfig>().LastUser);
        Assert.Equal("dev-1", sent.Configuration.Uuid);
        Assert.Equal("shop", sent.Configuration.InstanceSummary.Shop.SubDomain);
        Assert.Equal("dev-1", backend.Requests("/device_api/sync_device").Single()["query"]!["device_uuid"]!.ToString());
    }

    [Fact]
    public async Task CliPipe_RmmAlertReachesTheBackend_AndPermissionsAreAnswered()
    {
        using var backend = new BackendFixture();
        using var env = NewDevice(backend);
        using var container = Build(env, cli: true);
        using var cli = Client<CliMessageTypes>("com.brinefen.cli");
        Assert.True(cli.Initialize());

        var alert = await cli.SendMessageAndWaitResponse<CliResult>(CliMessageTypes.CreateRmmAlert,
            new CreateRmmAlert { Category = "disk", Body = "disk is full" }, null, TimeSpan.FromSeconds(10));
        var permissions = await cli.SendMessageAndWaitResponse<CliResult<Permissions>>(CliMessageTypes.CheckPermissions, null, null,
            TimeSpan.FromSeconds(10));

        Assert.True(alert.Success);
        var body = backend.Requests("/device_api/rmm_alert").Single()["body"]!;
        Assert.Equal("dev-1", body["device_uuid"]!.ToString());
        Assert.Equal("disk", body["trigger"]!.ToString());
        Assert.Equal("disk is full", body["description"]!.ToString());
        Assert.True(permissions.Success);
        Assert.False(permissions.Payload.FullDiskAccess); // no TCC database here
        Assert.False(permissions.Payload.ScreenRecord); // no UI connected
    }

    [Fact]
    public async Task SetupService_CreatesTheDeviceFromTheSetupData_AndStoresItsId()
    {
        using var backend = new BackendFixture();
        using var env = NewDevice(backend, deviceUuid: null);
        File.WriteAllText(Path.Combine(backend.Data, "policy_id.json"), "{\"policy_id\": 42}");
        File.WriteAllText(Path.Combine(env.SettingsPath, "setupdata.json"), "{\"ShopKey\":\"shop-key\",\"CustomerId\":5,\"FolderId\":7,\"EnableSetupUI\":false}");
        using var container = Build(env);

        await container.Resolve<SetupService>().Initialize().WaitAsync(TimeSpan.FromSeconds(30));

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

    private class NoChat : IChatChannel
    {
        public event EventHandler<ChatMessage> ChatMessageReceived;
        public event EventHandler<ChatTypingNotice> ChatTypingNoticeReceived;
        public event EventHandler ConnectionStateChanged;
        public event EventHandler<PhoenixEnvelope> ChatArchived;
        public bool IsConnected => false;
        public Task<bool> Initialize() => Task.FromResult(false);
        public Task Close() => Task.CompletedTask;
        public Task<(IPhoenixReplyHandler, ChatMessage)> SendMessage(string message) => Task.FromResult<(IPhoenixReplyHandler, ChatMessage)>((null, null));
        public Task GetArchiveMessages() => Task.CompletedTask;
    }
}
