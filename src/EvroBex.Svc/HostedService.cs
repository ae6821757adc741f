/*
 * Hosts the service's lifetime. On start, it builds an Autofac container holding every service,
 * then resolves and initializes a fixed sequence of them. Each async initializer is awaited before
 * the next one starts, so an exception stops startup and leaves the later services uninitialized.
 * On stop, it ends the whole process. Tests can add registrations through a static hook that runs
 * after the service's own, so their registrations can replace the defaults.
 */
using Autofac;
using Microsoft.Extensions.Hosting;
using Serilog;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Core.Config;
using EvroBex.Svc.Services;
using EvroBex.Svc.Services.Alerts;

namespace EvroBex.Svc
{
    public class HostedService : IHostedService, IDisposable
    {
        /// <summary>
        /// Stays null until StartAsync builds the container. Dispose allows for that case.
        /// </summary>
        private IContainer? container;

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            Log.Information("EvroBex.Service starting...");

            // The container must exist before anything below is resolved.
            container = BuildContainer();

            // The three configuration services are initialized before everything else. Because
            // they are single instances, anything resolved later that depends on IStateConfig,
            // IDeviceConfig or IEndpointConfig receives these same initialized objects.
            container.Resolve<IStateConfigService>().Initialize();
            container.Resolve<IDeviceConfigService>().Initialize();
            container.Resolve<IEndpointConfigService>().Initialize();

            container.Resolve<IUiManagerServiceBase>().Initialize();
            await container.Resolve<SetupService>().Initialize();

            // The backend API is fully initialized before the realtime channel, since each call is
            // awaited in turn.
            await container.Resolve<Core.Services.IBackendApi>().Initialize();
            await container.Resolve<RealtimeChannel>().Initialize();
            
            container.Resolve<IAlertStorage>().Initialize();
            container.Resolve<ISchedulerService>().Initialize();

            container.Resolve<Services.SystemState.ISystemStateService>().Initialize();

            await container.Resolve<Core.Services.ResourcesUsage.IResourcesMonitoringService>().Initialize();
            container.Resolve<Core.Tools.IProcessTools>().Initialize();

            Log.Information("EvroBex.Service started");
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            Log.Information("EvroBex.Service stopping...");

            // Environment.Exit does not return, so the return below is never reached. The process
            // ends with exit code 0 without waiting for the host's own shutdown steps.
            Environment.Exit(0);

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            container?.Dispose();
        }

        /// <summary>Registrations made after the service's own (tests: the environment on a temp folder)</summary>
        internal static Action<ContainerBuilder> ConfigureContainer;

        /// <summary>
        /// Registers each component and returns the built container. SingleInstance gives one
        /// shared instance per container. Registrations without it, such as IPing,
        /// ExponentialBackoff and the last three desktop message handlers, get a new instance on
        /// each resolve.
        /// </summary>
        private IContainer BuildContainer()
        {
            var builder = new ContainerBuilder();

            // A single MacOsEnvironment instance serves both interfaces.
            builder.RegisterType<Core.Services.MacOsEnvironment>()
                .As<Contracts.Desktop.IEnvironment>()
                .As<Contracts.Desktop.ISettingsPathEnvironment>()
                .SingleInstance();

            // Captures whatever Log.Logger is at build time. Program configures it before the host
            // starts, so this is the configured logger.
            builder.RegisterInstance(Log.Logger).As<ILogger>();
            builder.RegisterInstance(Core.Tools.ResourceReader.Default).As<Contracts.Desktop.IResourceReader>();
            builder.RegisterInstance(Core.Tools.MacOsProcessTools.Default).As<Core.Tools.IProcessTools>();
            builder.RegisterInstance(Core.Tools.FileSystemTools.Default).As<Core.Tools.IFileSystemTools>();

            builder.RegisterType<Core.Tools.ApplicationInfoTools>().As<Core.Tools.IApplicationInfoTools>().SingleInstance();

            builder.RegisterType<Core.Services.MacosNativeLib>().As<Core.Services.IMacosNativeLib>().SingleInstance();
            builder.RegisterType<Tools.Time.SystemTime>().As<Tools.Time.ITime>().SingleInstance();

            builder.RegisterType<UiManagerService>().As<IUiManagerServiceBase>().SingleInstance();
            builder.RegisterType<LogDumperManagerService>().As<ILogDumperManagerService>().SingleInstance();
            
            builder.RegisterType<SetupService>().SingleInstance();
            builder.RegisterType<RealtimeChannel>().SingleInstance();

            builder.RegisterType<Core.Services.FilePusher>().As<Core.Services.IFilePusher>().SingleInstance();
            builder.RegisterType<Core.Services.BackendApi>().As<Core.Services.IBackendApi>().SingleInstance();

            builder.RegisterType<Services.ActionQueue.ActionQueueService>().As<Services.ActionQueue.IActionQueueService>().SingleInstance();
            builder.RegisterType<TicketsService>().As<Core.DesktopMessaging.IDesktopMessageHandler>().SingleInstance();

            builder.RegisterType<MacosAntivirusService>().As<IAntivirusService>().SingleInstance();
            builder.RegisterType<Core.Services.InstanceSummaryService>().As<Core.Services.IInstanceSummaryService>().SingleInstance();
            builder.RegisterType<MacosNativeInfoService>().As<IMacosNativeInfoService>().SingleInstance();
            builder.RegisterType<MacosSystemInformationService>().As<ISystemInformationService>().SingleInstance();
            builder.RegisterType<InstalledApplicationsService>().As<IInstalledApplicationsService>().SingleInstance();

            // The four alerts share the AlertBase service type, so consumers receive them as a
            // collection.
            builder.RegisterType<FirewallAlert>().As<AlertBase>().SingleInstance();
            builder.RegisterType<AntivirusAlert>().As<AlertBase>().SingleInstance();
            builder.RegisterType<LowDiskSpaceAlert>().As<AlertBase>().SingleInstance();
            builder.RegisterType<SmartFailureAlert>().As<AlertBase>().SingleInstance();

            builder.RegisterType<Services.Chat.ChatChannel>().As<Services.Chat.IChatChannel>().SingleInstance();

            builder.RegisterType<MacosSyncService>().As<ISyncService>().SingleInstance();

            builder.RegisterType<SchedulerService>().As<ISchedulerService>().SingleInstance();
            // One UninstallService instance answers both as IUninstallService and as a desktop
            // message handler.
            builder.RegisterType<UninstallService>().As<IUninstallService>().As<Core.DesktopMessaging.IDesktopMessageHandler>().SingleInstance();

            builder.RegisterType<Services.SystemState.SystemStateService>().As<Services.SystemState.ISystemStateService>().SingleInstance();
            builder.RegisterType<Core.Services.ResourcesUsage.ResourcesUsageService>().As<Core.Services.ResourcesUsage.IResourcesUsageService>().SingleInstance();
            // The monitoring jobs are registered under their concrete types, so they are
            // resolvable only by class.
            builder.RegisterType<Core.Services.ResourcesUsage.CpuUsageJob>().As<Core.Services.ResourcesUsage.CpuUsageJob>().SingleInstance();
            builder.RegisterType<Core.Services.ResourcesUsage.MemoryUsageJob>().As<Core.Services.ResourcesUsage.MemoryUsageJob>().SingleInstance();
            builder.RegisterType<Core.Services.ResourcesUsage.ResourcesMonitoringService>().As<Core.Services.ResourcesUsage.IResourcesMonitoringService>().SingleInstance();

            builder.RegisterType<SendingSystemInformationService>().As<ISendingSystemInformationService>().SingleInstance();

            // A single instance backs both interfaces. The Initialize call made through
            // IStateConfigService is therefore seen by every IStateConfig consumer. The same holds
            // for the device and endpoint pairs.
            builder.RegisterType<StateConfigService>().As<IStateConfigService>().As<IStateConfig>().SingleInstance();
            builder.RegisterType<DeviceConfigService>().As<IDeviceConfigService>().As<IDeviceConfig>().SingleInstance();
            builder.RegisterType<EndpointConfigService>().As<IEndpointConfigService>().As<IEndpointConfig>().SingleInstance();

            builder.RegisterType<Services.PingChecker.Ping>().As<Services.PingChecker.IPing>();
            builder.RegisterType<Services.PingChecker.PingCheckerService>().As<Services.PingChecker.IPingCheckerService>().SingleInstance();

            builder.RegisterType<Services.Chat.ChatDesktopMessageHandler>().As<Core.DesktopMessaging.IDesktopMessageHandler>();
            builder.RegisterType<Services.Alerts.AlertDesktopMessageHandler>().As<Core.DesktopMessaging.IDesktopMessageHandler>();
            builder.RegisterType<Services.SystemState.SystemStateDesktopMessageHandler>().As<Core.DesktopMessaging.IDesktopMessageHandler>();

            builder.RegisterType<AlertStorage>().As<IAlertStorage>().SingleInstance();

            builder.RegisterType<Services.ManagedApplication.ManagedBitDefender>().As<Services.ManagedApplication.IManagedBitDefender>().SingleInstance();
            builder.RegisterType<Services.ManagedApplication.ManagedWebRoot>().As<Services.ManagedApplication.IManagedWebRoot>().SingleInstance();
            builder.RegisterType<Services.ManagedApplication.ManagedApplicationService>().As<Services.ManagedApplication.IManagedApplicationService>().SingleInstance();

            builder.RegisterType<Services.Splashtop.SplashtopInstallerService>().As<Services.Splashtop.ISplashtopInstallerService>().SingleInstance();
            
            builder.RegisterType<ComputerUuidService>().As<Core.Services.IComputerUuidService>().SingleInstance();

            builder.RegisterType<FullDiskPermissions>().As<IFullDiskPermissions>().As<Core.DesktopMessaging.IDesktopMessageHandler>().SingleInstance();

            // AutoActivate creates CliManagerService as soon as the container is built, even
            // though nothing resolves it.
            builder
                .RegisterType<CliManagerService>()
                .AutoActivate()
                .SingleInstance();
            // Exposed under every interface the class implements, not under its own type.
            builder.RegisterType<MacosPermissionsService>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<Services.Splashtop.SplashtopPermissionsService>().AsImplementedInterfaces().SingleInstance();

            builder.RegisterType<Services.Backoff.ExponentialBackoff>();

            Core.IPC.AutofacRegistration.RegisterIpc(builder);

            var consumerContainer = new Services.Infrastructure.ConsumerContainer();

            builder.RegisterInstance(consumerContainer).As<Services.Infrastructure.IConsumerResolver>().SingleInstance();

            consumerContainer.RegisterAllConsumersFromAssembly(builder, GetType().Assembly);
            // Runs last, so in Autofac any type registered again here becomes the default over the
            // registrations above.
            ConfigureContainer?.Invoke(builder);

            container = builder.Build();

            consumerContainer.Container = container;
            consumerContainer.Logger = container.Resolve<ILogger>();

            return container;
        }
    }
}
