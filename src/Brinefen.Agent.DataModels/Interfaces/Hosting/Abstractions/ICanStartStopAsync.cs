namespace Brinefen.Agent.DataModels.Interfaces.Hosting.Abstractions;

public interface ICanStartStopAsync
{
    Task StartAsync();
}
