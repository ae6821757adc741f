/*
 * Bundles the public application version views with pending agent commands.
 */
namespace EvroBex.Contracts.ServicingStack
{
    public class ClientMetadata
    {
        public PublicApplicationVersionInfo[] Applications { get; set; }

        public AgentCommand[] Commands { get; set; }
    }
}
