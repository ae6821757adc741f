/*
 * Contract for managing all handled applications: their version and config data, host and maximum
 * app versions, and start, stop and restart by name.
 */
using EvroBex.Contracts.ServicingStack;
using EvroBex.Host.Models;

namespace EvroBex.Host.Services;

public interface IApplicationHandlerService
{
    ApplicationVersionInfo[] ApplicationsVersionInfo { get; }
    Application[] ApplicationsInfo { get; }
    Version HostVersion { get; }
    Version MaxAppVersion { get; }

    Task RestartApp(string appName);
    Task Start();
    void Stop();
}
