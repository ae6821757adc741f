// Stand-in for the vendor's remote log services (Rollbar, Elastic), which cannot be reached here.
// The programs call these sink extensions when they set up Serilog; the sink takes every event and sends it nowhere.
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Core.Tools;

namespace EvroBex.Core;

public static class BrinefenLogSinks
{
    public static LoggerConfiguration BrinefenRollbar(this LoggerSinkConfiguration sinkConfiguration, string appName,
        IDeviceConfig deviceConfig, IEndpointConfig endpointConfig, IApplicationInfoTools applicationInfoTools) =>
        sinkConfiguration.Sink(new RemoteLogSink(), LogEventLevel.Error);

    public static LoggerConfiguration BrinefenRollbar(this LoggerSinkConfiguration sinkConfiguration, string appName, string component,
        IServicingStackConfig servicingStackConfig, IDeviceConfig deviceConfig, IEndpointConfig endpointConfig) =>
        sinkConfiguration.Sink(new RemoteLogSink(), LogEventLevel.Error);

    public static LoggerConfiguration BrinefenRollbar(this LoggerConfiguration loggerConfiguration, string appName, string component,
        IServicingStackConfig servicingStackConfig, IDeviceConfig deviceConfig, IEndpointConfig endpointConfig) =>
        loggerConfiguration.WriteTo.BrinefenRollbar(appName, component, servicingStackConfig, deviceConfig, endpointConfig);

    public static LoggerConfiguration BrinefenElastic(this LoggerSinkConfiguration sinkConfiguration, string appName,
        IDeviceConfig deviceConfig, IEndpointConfig endpointConfig, IApplicationInfoTools applicationInfoTools, IEnvironment environment) =>
        sinkConfiguration.Sink(new RemoteLogSink());

    private class RemoteLogSink : ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
        }
    }
}
