/*
 * Starts one handler per application that the provider returns for the configured type, keeps them
 * in a list, and stops the host once every handler has reported finishing. The list is filled only
 * in Start, so Stop, RestartApp and the version properties see nothing before it runs. Each
 * handler's Finished event removes it from the list. The version properties are rebuilt from the
 * current list on every read.
 */
using Microsoft.Extensions.Hosting;
using Serilog;
using EvroBex.Contracts.ServicingStack;
using EvroBex.Core.Tools;
using EvroBex.Host.Models;

namespace EvroBex.Host.Services;

public class ApplicationHandlerService : IApplicationHandlerService
{
    /// <summary>
    /// Entries are added only in Start and removed only when a handler raises Finished.
    /// </summary>
    private readonly List<IApplicationHandler> _applicationHandlers = [];
    private readonly IApplicationHandler.Factory _applicationHandlerFactory;
    private readonly IHostApplicationLifetime _host;
    private readonly ILogger _logger;
    private readonly Options _options;
    private readonly ApplicationsProvider _provider;

    public ApplicationHandlerService(
        ILogger logger,
        IApplicationHandler.Factory applicationHandlerFactory,
        Options options,
        ApplicationsProvider provider,
        IHostApplicationLifetime host,
        IApplicationInfoTools applicationInfoTools
    )
    {
        _logger = logger;
        _applicationHandlerFactory = applicationHandlerFactory;
        _options = options;
        _provider = provider;
        _host = host;
        HostVersion = applicationInfoTools.GetCurrentApplicationVersion();

        _logger.Information("Host version is {version}", HostVersion);
    }

    public async Task Start()
    {
        _logger.Information("Starting apps for type {Type}", _options.Type);
        var applications = await _provider.GetApplicationsForType(_options.Type);

        // A null result starts nothing, so no Finished event arrives and this service never stops
        // the host.
        if (applications is null)
        {
            return;
        }

        _logger.Information("Applications to start: {@Applications}", applications);

        foreach (var application in applications)
        {
            var applicationHandler = _applicationHandlerFactory(application);
            _applicationHandlers.Add(applicationHandler);
            // The handler is listed and subscribed before Start, so a handler that finishes right
            // away is still found and removed.
            applicationHandler.Finished += ApplicationHandlerOnFinished;
            applicationHandler.Start();
        }
        
        _logger.Information("All apps started");
    }

    public void Stop()
    {
        _logger.Information("Stopping all apps");

        foreach (var applicationHandler in _applicationHandlers)
        {
            applicationHandler.Stop();
        }
    }

    /// <summary>
    /// HostVersion is appended so Max has a value even with no handlers; for example, host 1.2 with
    /// apps 1.0 and 1.5 gives 1.5.
    /// </summary>
    public Version MaxAppVersion =>
        ApplicationsVersionInfo.Select(p => p.Version)
            .Append(HostVersion)
            .Max();

    public async Task RestartApp(string appName)
    {
        // Names are compared exactly, and if names repeat, the first handler wins.
        var applicationHandler = _applicationHandlers.FirstOrDefault(p
            => p.Name == appName);

        if (applicationHandler is null)
        {
            _logger.Information("Unknown app to restart - {appName}", appName);
            return;
        }

        await applicationHandler.Restart();
    }

    public ApplicationVersionInfo[] ApplicationsVersionInfo => _applicationHandlers.Select(p => p.ApplicationInfo).ToArray();
    public Application[] ApplicationsInfo => _applicationHandlers.Select(p => p.Application).ToArray();

    public Version HostVersion { get; }

    private void ApplicationHandlerOnFinished(object? sender, EventArgs e)
    {
        // Events from senders that are not handlers are ignored.
        if (sender is not IApplicationHandler applicationHandler)
        {
            return;
        }

        _logger.Information("Application {name} finished execution", applicationHandler.Name);
        _applicationHandlers.Remove(applicationHandler);

        // With three handlers, the host is stopped only after the third Finished event.
        if (_applicationHandlers.Count != 0)
        {
            return;
        }

        _logger.Information("No running applications left. Going to stop Host");
        _host.StopApplication();
    }
}
