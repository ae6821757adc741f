/*
 * Contract for running a batch of agent commands asynchronously; the batch may be null.
 */
using EvroBex.Contracts.ServicingStack;

namespace EvroBex.Host.Services;

public interface IAgentCommandExecutorService
{
    Task ExecuteCommands(IEnumerable<AgentCommand>? commands);
}
