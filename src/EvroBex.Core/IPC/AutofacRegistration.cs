using Autofac;
using Brinefen.Agent.IPC.NamedPipe;
using Brinefen.Agent.IPC.NamedPipe.Json;
using Brinefen.Core.Common.Platform;

namespace EvroBex.Core.IPC;

public static class AutofacRegistration
{
    /// <summary>
    ///     The named-pipe servers and clients with their factories (NamedPipeServer&lt;T&gt;.Factory, INamedPipeClient&lt;T&gt;.Factory)
    /// </summary>
    public static void RegisterIpc(this ContainerBuilder builder)
    {
        builder.RegisterType<JsonMessageFactory>().As<IMessageFactory>().SingleInstance();
        builder.RegisterType<IPCSettingsMac>().As<IIpcSettings>().SingleInstance();
        builder.RegisterGeneric(typeof(NamedPipeServer<>)).AsSelf();
        builder.RegisterGeneric(typeof(NamedPipeClient<>)).As(typeof(INamedPipeClient<>));
        builder.RegisterType<SystemApiMac>().As<ISystemApi>().SingleInstance(); // users of the multi-user servers
    }
}
