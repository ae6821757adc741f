/*
 * Contract for controlling one application: start, stop, asynchronous restart, and a Finished
 * event. Its Factory delegate builds a handler from an Application entry, and the handler also
 * exposes version info.
 */
using EvroBex.Contracts.ServicingStack;
using EvroBex.Host.Models;

namespace EvroBex.Host.Services;

public interface IApplicationHandler
{
    string Name { get; }
    ApplicationVersionInfo ApplicationInfo { get; }
    Application Application { get; }
    Task Restart();
    void Start();
    void Stop();

    public delegate IApplicationHandler Factory(Application app);
    event EventHandler? Finished;
}
