/*
 * Shared base for the three hosted services. Each service builds its own Autofac container when
 * constructed and resolves the dumper, metrics and config services from it in StartAsync. It logs
 * on stop and disposes the container when the host disposes the service. Every registration is a
 * single instance, so within one run all consumers share the same config and service objects. The
 * config services initialize themselves when first created, and an optional hook can add
 * registrations last.
 */
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Autofac.Core;
using FluentScheduler;
using Microsoft.Extensions.Hosting;
using Serilog;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Core.Config;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;
using EvroBex.LogDumper.Models;

namespace EvroBex.LogDumper.Services;

/// <summary>
/// Base class for hosted services.
/// Collects the common tasks for their startup and shutdown.
/// </summary>
public abstract class HostedServiceBase : IHostedService, IDisposable
{
    protected HostedServiceBase(IHostApplicationLifetime applicationLifetime)
    {
        this.applicationLifetime = applicationLifetime;
        // The container is built in the constructor, which the host calls after Program has
        // replaced Log.Logger, so the ILogger registered below is the configured logger.
        this.container = BuildContainer();
    }

    public abstract Task StartAsync(CancellationToken cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken)
    {
        container.Resolve<ILogger>().Information("EvroBex.LogDumper is stopped");

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Disposing the container also disposes the disposable instances it owns.
        container.Dispose();
    }

    private static IContainer BuildContainer()
    {
        var builder = new ContainerBuilder();

        builder.RegisterType<LogDumperService>().SingleInstance();
        builder.RegisterType<ResourceReader>().As<IResourceReader>().SingleInstance();
        builder.RegisterType<LogDumperBackendApiService>().As<ILogDumperBackendApiService>().SingleInstance();
        builder.RegisterType<MetricsService>().As<IMetricsService>().SingleInstance();

        // Each config service is registered under its service interface and its config interface
        // with one shared instance, and Initialize runs once when that instance is first created.
        builder.RegisterType<DeviceConfigService>()
            .As<IDeviceConfigService>()
            .As<IDeviceConfig>()
            .SingleInstance()
            .OnActivating(args => args.Instance.Initialize());

        builder.RegisterType<EndpointConfigService>()
            .As<IEndpointConfigService>()
            .As<IEndpointConfig>()
            .SingleInstance()
            .OnActivating(args => args.Instance.Initialize());

        builder.RegisterType<LogDumperConfigService>()
            .As<ILogDumperConfigService>()
            .As<ILogDumperConfig>()
            .SingleInstance()
            .OnActivating(
                args =>
                {
                    // On every activation the stored chunk size is overwritten with 10,000,000 and
                    // saved, so any value in the config file is replaced before LogDumperService
                    // reads it.
                    args.Instance.Initialize();
                    args.Instance.ChunkSizeForLogDump = 10 * 1000 * 1000;
                    args.Instance.Save();
                }
            );

        // The static logger is captured as it is at build time; a later replacement of Log.Logger
        // is not seen through the container.
        builder.RegisterInstance(Log.Logger).As<ILogger>().SingleInstance();
        builder.RegisterType<FileSystemTools>().As<IFileSystemTools>().SingleInstance();

        builder.RegisterType<MacOsProcessTools>()
            .As<IProcessTools>()
            .SingleInstance()
            .OnActivating(args => args.Instance.Initialize());

        builder.RegisterType<MacosNativeLib>().As<IMacosNativeLib>().SingleInstance();
        builder.RegisterType<MacOsEnvironment>().As<IEnvironment>().As<ISettingsPathEnvironment>().SingleInstance();
        // The hook runs after every default registration, so under Autofac's rule that the last
        // registration wins, anything it registers replaces the matching default.
        ConfigureContainer?.Invoke(builder);

        return builder.Build();
    }

    /// <summary>Registrations made after the program's own ones (the tests put the environment on a temp folder).</summary>
    internal static System.Action<ContainerBuilder> ConfigureContainer;

    protected readonly IHostApplicationLifetime applicationLifetime;
    protected readonly IContainer container;
}
