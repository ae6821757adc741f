using System;
using System.Threading.Tasks;
using EvroBex.Svc.Services.Infrastructure;

namespace EvroBex.Svc.Services.Phoenix
{
    public interface IPhoenixChannelConfigurator
    {
        IPhoenixChannelConfigurator Disconnected(Action action);
        IPhoenixChannelConnectConfigurator Connect(string uri);
        IPhoenixChannelConfigurator Join(string channel);
        IPhoenixChannelConfigurator Subscribe(string @event, Func<IConsumeContext, Task> consumer);
        IPhoenixChannelConfigurator Subscribe<T>(string @event, Func<IConsumeContext<T>, Task> consumer) where T : class;
        IPhoenixChannelConfigurator AfterJoin(Func<PhoenixEnvelope, Task> func);
    }
}
