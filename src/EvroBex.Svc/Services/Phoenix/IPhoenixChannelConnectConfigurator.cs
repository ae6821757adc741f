namespace EvroBex.Svc.Services.Phoenix
{
    public interface IPhoenixChannelConnectConfigurator : IPhoenixChannelConfigurator
    {
        IPhoenixChannelConnectConfigurator With(string key, string value);
    }
}
