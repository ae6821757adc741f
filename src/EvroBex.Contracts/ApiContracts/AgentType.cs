/*
 * Declares one agent kind, AgentMac, with value 0.
 */
namespace EvroBex.Contracts.ApiContracts
{
    public enum AgentType
    {
        AgentMac
    }
}
