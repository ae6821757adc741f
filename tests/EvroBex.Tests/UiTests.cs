using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using Autofac;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.ReactiveUI;
using Brinefen.Agent.IPC.NamedPipe;
using Brinefen.Agent.IPC.NamedPipe.Json;
using Brinefen.Core.Common.Platform;
using EvroBex.Contracts.ApiContracts;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.Desktop.Messages;
using EvroBex.Contracts.Desktop.Models;
using EvroBex.Contracts.Models;
using EvroBex.Contracts.Models.Chat;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;
using EvroBex.UI;
using EvroBex.UI.Branding;
using EvroBex.UI.Core;
using EvroBex.UI.Services;
using EvroBex.UI.ViewModels;
using EvroBex.UI.Views;
using Serilog;
using Serilog.Core;
using Serilog.Events;

[assembly: AvaloniaTestApplication(typeof(EvroBex.Tests.UiTestApp))]

namespace EvroBex.Tests;

public class UiTestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).UseReactiveUI();
}

/// <summary>The UI started as App starts it, against the service's pipe server (Brinefen.Agent.IPC.NamedPipe, as UiManagerServiceBase opens it) in a temp folder.</summary>
public sealed class UiTests : IDisposable, ILogEventSink
{
    private readonly TestEnvironment _env = new();
    private readonly ConcurrentQueue<MessageBase<DesktopMessageTypes>> _received = new();
    private readonly ConcurrentQueue<string> _log = new();
    private MultiUserNamedPipeServer<DesktopMessageTypes> _service;

    private sealed class PipeFolder(string folder) : IIpcSettings
    {
        public string NamedPipeNameFormat => Path.Combine(folder, "{0}");
    }

    private sealed class Users(params UserInfo[] users) : ISystemApi
    {
        public Task<UserInfo[]> GetUsersAsync() => Task.FromResult(users);
        public Task<string> GetUserHomeDirectoryAsync(string name) => Task.FromResult("/tmp");
    }

    /// <summary>The UI's pipe client, whose first configuration request fails while it is written (the service went away after the registration)</summary>
    private sealed class ConfigurationRequestFailsOnce(string name, IIpcSettings settings)
        : NamedPipeClient<DesktopMessageTypes>(name, Logger.None, new JsonMessageFactory(), settings), INamedPipeClient<DesktopMessageTypes>
    {
        private static int _requests;

        public new Task SendMessage(DesktopMessageTypes type, object payload, Guid? answerTo = null) =>
            type == DesktopMessageTypes.RequestBrinefenConfiguration && Interlocked.Increment(ref _requests) == 1
                ? Task.Run(new Action(() => throw new IOException("Broken pipe")))
                : base.SendMessage(type, payload, answerTo);
    }

    /// <summary>The native library as the UI uses it, keeping a weak reference to every tray action it is handed</summary>
    public class TrayActions : DispatchProxy
    {
        public readonly ConcurrentQueue<WeakReference> Handed = new();

        protected override object Invoke(MethodInfo method, object[] args)
        {
            foreach (var action in args.OfType<IMacosNativeLib.MenuAction>())
                Handed.Enqueue(new WeakReference(action));
            return method.Invoke(MacosNativeLib.Default, args);
        }
    }

    public void Emit(LogEvent logEvent) => _log.Enqueue(logEvent.RenderMessage());

    private ILogger Log() => new LoggerConfiguration().WriteTo.Sink(this).CreateLogger();

    private BrinefenContainer Start(bool fakeService = true, Action<ContainerBuilder> more = null)
    {
        var settings = new PipeFolder(_env.BrinefenMspRootPath);
        var container = BrinefenContainer.Build(b =>
        {
            b.RegisterInstance(_env).As<IEnvironment>();
            b.RegisterInstance(settings).As<IIpcSettings>();
            more?.Invoke(b);
        });

        // The service side: registration echoed under its id, configuration pushed on request, chat messages answered
        if (!fakeService)
        {
            App.Start(container);
            return container;
        }

        var user = UiUser();
        _service = new MultiUserNamedPipeServer<DesktopMessageTypes>("com.brinefen.svc", Logger.None, new Users(user),
            name => new NamedPipeServer<DesktopMessageTypes>(name, Logger.None, new JsonMessageFactory(), settings));
        _service.MessageReceived += async (s, m) =>
        {
            _received.Enqueue(m);
            var pipe = (IConnection<DesktopMessageTypes>)s;
            switch (m.Type)
            {
                case DesktopMessageTypes.ProcessRegistration:
                    await pipe.SendMessage(DesktopMessageTypes.ProcessRegistration, m.To<UiProcessRegistration>(), m.MessageId);
                    break;
                case DesktopMessageTypes.RequestBrinefenConfiguration:
                    await pipe.SendMessage(DesktopMessageTypes.BrinefenConfigurationUpdated, new BrinefenConfigurationUpdated
                    {
                        Configuration = new BrinefenConfiguration
                        {
                            InstanceSummary = new InstanceSummary { Shop = new Shop { Name = "Test Shop" } },
                            Versions = new BrinefenConfigurationVersionsInfo { SvcVersion = "3.1.0" }
                        }
                    });
                    break;
                case DesktopMessageTypes.CreateNewTicketRequest:
                    await pipe.SendMessage(DesktopMessageTypes.CreateNewTicketRequest, new Ticket { ID = 1, Number = 1001 }, m.MessageId);
                    break;
                case DesktopMessageTypes.ChatSendMessage:
                    await pipe.SendMessage(DesktopMessageTypes.ChatSendMessage, new ChatSendMessageResponse
                    {
                        Message = new ChatMessage { Content = m.To<ChatSendMessageRequest>().Message, Id = 7 }
                    }, m.MessageId);
                    break;
            }
        };
        _service.Initialize().Wait();

        App.Start(container);
        return container;
    }

    private static UserInfo UiUser()
    {
        var processTools = MacOsProcessTools.Default;
        return new UserInfo("user", processTools.GetUserId(processTools.GetCurrentProcessUser()));
    }

    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    [AvaloniaFact]
    public async Task Connection_RegistersAtTheServicesPipe_AndReceivesTheConfiguration()
    {
        // The service's own UI pipe server, registration and configuration (as HostedService joins them), on the UI's pipe folder
        using var backend = new BackendFixture();
        using var serviceEnv = SvcTests.NewDevice(backend);
        var settings = new PipeFolder(_env.BrinefenMspRootPath);
        using var service = new SvcTests().Build(serviceEnv, more: b =>
        {
            b.RegisterInstance(settings).As<IIpcSettings>();
            b.RegisterInstance(new Users(UiUser())).As<ISystemApi>();
            b.Register<NamedPipeServer<DesktopMessageTypes>.Factory>(c =>
                name => new NamedPipeServer<DesktopMessageTypes>(name, Logger.None, new JsonMessageFactory(), settings));
        });
        await service.Resolve<EvroBex.Core.Services.IBackendApi>().Initialize();
        service.Resolve<EvroBex.Svc.Services.IUiManagerServiceBase>().Initialize();

        var container = Start(fakeService: false);
        var state = container.Resolve<ApplicationState>();

        await Until(() => state.BrinefenConfiguration != null);
        Assert.Equal(_env.Username, service.Resolve<EvroBex.Core.Config.IStateConfigService>().LastUser);
        Assert.Equal("Stand-in Shop", state.BrinefenConfiguration.InstanceSummary.Shop.Name);
        await Until(() => container.Resolve<MainWindowViewModel>().IsMainConnectionConnected);
    }

    [AvaloniaFact]
    public async Task Connection_ConnectsAgain_WhenTheConfigurationRequestFailsAfterTheRegistration()
    {
        var settings = new PipeFolder(_env.BrinefenMspRootPath);
        var container = Start(more: b => b.Register<INamedPipeClient<DesktopMessageTypes>.Factory>(_ => name => new ConfigurationRequestFailsOnce(name, settings)));

        await Until(() => container.Resolve<ApplicationState>().BrinefenConfiguration != null);
        Assert.Equal(2, _received.Count(m => m.Type == DesktopMessageTypes.ProcessRegistration));
    }

    [Fact]
    public async Task ServicePipe_BelongsToItsUserAlone_AndServesTheUiAgainAfterItLeft()
    {
        var settings = new PipeFolder(_env.BrinefenMspRootPath);
        var service = new MultiUserNamedPipeServer<DesktopMessageTypes>("com.brinefen.svc", Logger.None,
            new Users(new UserInfo("evrobex", 1001), new UserInfo("a", 1002), new UserInfo("b", 1003), new UserInfo("c", 1004)),
            name => new NamedPipeServer<DesktopMessageTypes>(name, Logger.None, new JsonMessageFactory(), settings));
        NamedPipeServer<DesktopMessageTypes> connected = null;
        service.Connected += (s, _) => connected = (NamedPipeServer<DesktopMessageTypes>)s;
        Task reopened = null;
        service.Disconnected += (_, _) => reopened = Task.Run(service.Initialize); // as UiManagerServiceBase opens the pipes again, once dscl listed the users
        service.MessageReceived += (_, m) => service.SendMessage(m.Type, m.To<UiProcessRegistration>(), m.MessageId);
        await service.Initialize();

        // The folder: each user adds its own pipes and replaces no other's (sticky); the pipe: only its user reads and writes
        var pipe = Path.Combine(_env.BrinefenMspRootPath, "com.brinefen.svc.1001");
        Assert.Equal((UnixFileMode)0x3FF, File.GetUnixFileMode(_env.BrinefenMspRootPath));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(pipe));
        using var stat = Process.Start(new ProcessStartInfo("stat", ["-c", "%u", pipe]) { RedirectStandardOutput = true })!;
        Assert.Equal("1001", (await stat.StandardOutput.ReadToEndAsync()).Trim());

        // The UI registers, quits and is started again: its pipe reads not connected once it left, and serves the next one
        for (var run = 0; run < 4; run++)
        {
            reopened = null;
            var ui = new NamedPipeClient<DesktopMessageTypes>("com.brinefen.svc.1001", Logger.None, new JsonMessageFactory(), settings);
            Assert.True(ui.Initialize());
            var registration = await ui.SendMessageAndWaitResponse<UiProcessRegistration>(DesktopMessageTypes.ProcessRegistration,
                new UiProcessRegistration { Username = "evrobex" });
            Assert.Equal("evrobex", registration.Username);
            ui.Dispose();
            await Until(() => !connected.IsConnected && reopened != null);
            await reopened;
        }
    }

    [Fact]
    public async Task ServicePipe_ARequestLeftUnanswered_IsNoLongerAwaitedAfterItsTimeout()
    {
        var settings = new PipeFolder(_env.BrinefenMspRootPath);
        using var service = new NamedPipeServer<DesktopMessageTypes>("com.brinefen.svc.1001", Logger.None, new JsonMessageFactory(), settings);
        Assert.True(service.Initialize());
        using var ui = new NamedPipeClient<DesktopMessageTypes>("com.brinefen.svc.1001", Logger.None, new JsonMessageFactory(), settings);
        Assert.True(ui.Initialize());

        await Assert.ThrowsAsync<Brinefen.Agent.IPC.NamedPipe.Exceptions.NamedPipeResponseTimeoutException>(() =>
            ui.SendMessageAndWaitResponse(DesktopMessageTypes.GetSystemState, new { }, awaitTimeout: TimeSpan.FromMilliseconds(200)));

        const BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
        var manager = typeof(NamedPipeBase<DesktopMessageTypes>).GetField("_awaiterManager", field)!.GetValue(ui)!;
        Assert.Empty((System.Collections.IEnumerable)manager.GetType().GetField("_awaiters", field)!.GetValue(manager)!);
    }

    [AvaloniaFact]
    public async Task Chat_AMessageFromTheServiceAppears_AndASentOneGoesOut()
    {
        var container = Start();
        var chat = container.Resolve<ChatViewModel>();
        await Until(() => container.Resolve<BrinefenMainServiceConnection>().IsConnected);

        await _service.SendMessage(DesktopMessageTypes.ChatReceivedMessage,
            new ChatMessageReceived { Message = new ChatMessage { Content = "Hello from the shop", UserId = "42", TimeStamp = DateTime.UtcNow } });
        await Until(() => chat.ChatItems.OfType<ShopChatItem>().Any(i => i.Value == "Hello from the shop"));

        chat.NewMessage = "My printer is broken";
        chat.SendMessage();
        await Until(() => chat.ChatItems.OfType<UserChatItem>().Any(i => i.Value == "My printer is broken"));
        Assert.Contains(_received, m => m.Type == DesktopMessageTypes.ChatSendMessage && m.To<ChatSendMessageRequest>().Message == "My printer is broken");
    }

    [AvaloniaFact]
    public async Task Chat_OpenedAgainWhileItCannotBeInitialized_IsInitializedByOneLoop()
    {
        var container = Start(fakeService: false, b => b.RegisterInstance(Log()).As<ILogger>());
        var state = container.Resolve<ApplicationState>();

        for (var i = 0; i < 3; i++)
        {
            state.MainWindowState = MainWindowState.Main;
            state.MainWindowState = MainWindowState.Chat;
            state.MainWindowVisible = true;
        }

        await Until(() => _log.Any(l => l.StartsWith("Can't initialize chat")));
        await Task.Delay(500);
        Assert.Single(_log, l => l.StartsWith("Can't initialize chat"));
    }

    [AvaloniaFact]
    public async Task Playbook_ShowsTheAlertsOfAStateWithoutThem_AndLogsACheckThatCouldNotRun()
    {
        var container = Start();
        var connection = container.Resolve<BrinefenMainServiceConnection>();
        await Until(() => connection.IsConnected);
        IDisposable pipe = null;
        _service.MessageReceived += async (s, m) =>
        {
            if (m.Type != DesktopMessageTypes.GetSystemState)
                return;
            pipe = (IDisposable)s;
            await ((IConnection<DesktopMessageTypes>)s).SendMessageSafe(DesktopMessageTypes.GetSystemState, new SystemStateResponse(), m.MessageId);
        };
        await _service.SendMessage(DesktopMessageTypes.SystemStateUpdated, new SystemStateResponse());

        var playbook = new PlaybookViewModel(Log(), BrandingContext.Default, container.Resolve<IProcessTools>(), container.Resolve<ApplicationState>(), connection);
        await Until(() => playbook.Alerts != null);
        Assert.Equal("Alert not found", playbook.Alerts[0].Value);

        // The service went away: the check does not run, and the log says so
        pipe.Dispose();
        await Until(() => !connection.IsConnected);
        playbook.Alerts[0].RunAlert.Execute(null);
        await Until(() => _log.Any(l => l.StartsWith("Failed to run the alert check")));
    }

    [AvaloniaFact]
    public async Task Tray_KeepsOnlyTheActionsOfItsLastMenu_WhenTheMenuIsBuiltAgain()
    {
        var tray = DispatchProxy.Create<IMacosNativeLib, TrayActions>();
        var handed = ((TrayActions)(object)tray).Handed;
        var container = Start(more: b => b.RegisterInstance(tray).As<IMacosNativeLib>());
        var state = container.Resolve<ApplicationState>();
        await Until(() => state.BrinefenConfiguration != null);

        for (var i = 0; i < 5; i++)
            state.BrinefenConfiguration = new BrinefenConfiguration { InstanceSummary = new InstanceSummary { Shop = new Shop { Name = $"Shop {i}" } } };
        await Task.Delay(500);

        // Open, Chat and the hidden item of the last menu, and the status icon's double-click
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        Assert.True(handed.Count > 20);
        Assert.Equal(4, handed.Count(r => r.IsAlive));
    }

    [AvaloniaFact]
    public async Task Branding_TheLogoGoesAway_WithAShopWithoutOne()
    {
        var container = Start();
        var state = container.Resolve<ApplicationState>();
        await Until(() => state.BrinefenConfiguration != null);
        var logo = Path.Combine(_env.BrinefenMspRootPath, "logo.png");
        File.WriteAllBytes(logo, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));

        state.BrinefenConfiguration = new BrinefenConfiguration { InstanceSummary = new InstanceSummary { Shop = new Shop { Name = "Logo Shop", BrandingLogo = logo } } };
        await Until(() => Application.Current!.Resources.ContainsKey("BrandingLogo"));
        state.BrinefenConfiguration = new BrinefenConfiguration { InstanceSummary = new InstanceSummary { Shop = new Shop { Name = "Test Shop" } } };
        await Until(() => !Application.Current!.Resources.ContainsKey("BrandingLogo"));
    }

    [AvaloniaFact]
    public async Task Popup_OpensTheMessageBoxWithTitleAndText()
    {
        MessageBox box = null;
        Window.WindowOpenedEvent.AddClassHandler<MessageBox>((w, _) => box = w);
        var container = Start();
        await Until(() => container.Resolve<BrinefenMainServiceConnection>().IsConnected);

        await _service.SendMessage(DesktopMessageTypes.ShowPopupUiMessage, new PopupUiMessage { Title = "Maintenance", Message = "Restart at 22:00" });

        await Until(() => box != null);
        Assert.Equal("Maintenance", box.FindControl<TextBlock>("title").Text);
        Assert.Equal("Restart at 22:00", box.FindControl<TextBlock>("message").Text);

        // Once closed, the same box shows the next message
        var model = (MessageBoxViewModel)box.DataContext;
        box.Close();
        model.Show("Done", "Maintenance over");
        await Until(() => box.FindControl<TextBlock>("title").Text == "Maintenance over");
    }

    private static void Click(Window window, string button)
    {
        var point = window.FindControl<Button>(button).TranslatePoint(new Point(5, 5), window)!.Value;
        window.MouseDown(point, Avalonia.Input.MouseButton.Left);
        window.MouseUp(point, Avalonia.Input.MouseButton.Left);
    }

    [AvaloniaFact]
    public async Task Dialogs_AnswerTheServiceWithTheUsersChoice()
    {
        ConnectionIssueOccuredView issue = null;
        EnsureScreenRecordingAllowedView ensure = null;
        Window.WindowOpenedEvent.AddClassHandler<ConnectionIssueOccuredView>((w, _) => issue = w);
        Window.WindowOpenedEvent.AddClassHandler<EnsureScreenRecordingAllowedView>((w, _) => ensure = w);
        var container = Start();
        await Until(() => container.Resolve<BrinefenMainServiceConnection>().IsConnected);

        var issueAnswer = _service.SendMessageAndWaitResponse<ConnectionIssueOccured>(DesktopMessageTypes.ConnectionIssueOccured, new { });
        await Until(() => issue != null);
        Click(issue, "retry");
        Assert.Equal(ConnectionIssueOccuredResult.Retry, (await issueAnswer).Result);

        // The first request opens the dialog and answers "recheck later"; once the user chose, the choice is the answer
        var first = await _service.SendMessageAndWaitResponse<EnsurePermissionsAllowed>(DesktopMessageTypes.EnsurePermissionsAllowed, new { });
        Assert.Equal(EnsureScreenRecordAllowedResult.RecheckLater, first.Result);
        await Until(() => ensure != null);
        Click(ensure, "skip");
        var second = await _service.SendMessageAndWaitResponse<EnsurePermissionsAllowed>(DesktopMessageTypes.EnsurePermissionsAllowed, new { });
        Assert.Equal(EnsureScreenRecordAllowedResult.Skip, second.Result);
    }

    [AvaloniaFact]
    public async Task RequestHelp_SendsTheTicketWithTheScreenshot()
    {
        var container = Start();
        await Until(() => container.Resolve<BrinefenMainServiceConnection>().IsConnected);
        var form = container.Resolve<CreateNewTicketViewModel>();
        form.Subject = "Printer offline";
        form.ToTakeScreenshot = true;

        form.Submit.Execute(null);

        await Until(() => form.State == CreateNewTicketViewModelState.Done);
        var request = _received.First(m => m.Type == DesktopMessageTypes.CreateNewTicketRequest).To<CreateNewTicketRequest>();
        Assert.Equal("Printer offline", request.Subject);
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, request.Image[..2]);
    }

    public void Dispose() => _env.Dispose();
}
