namespace Brinefen.Agent.DataModels.Interfaces.Hosting.Abstractions;

public interface ICanInitCleanupAsync
{
    Task InitAsync();
}
