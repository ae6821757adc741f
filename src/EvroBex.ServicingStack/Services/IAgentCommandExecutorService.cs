/*
 * Contract for running the batch of commands that the update server returns.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using EvroBex.Contracts.ServicingStack;

namespace EvroBex.ServicingStack.Services
{
    public interface IAgentCommandExecutorService
    {
        Task ExecuteCommands(IEnumerable<AgentCommand> commands);
    }
}
