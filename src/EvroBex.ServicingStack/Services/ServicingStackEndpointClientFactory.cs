/*
 * Creates endpoint clients for given names, sharing this factory's logger and message factory;
 * each returned client is not yet connected and must be initialized and disposed by the caller.
 */
using Serilog;
using EvroBex.Core.Communication;

namespace EvroBex.ServicingStack.Services
{
    public class ServicingStackEndpointClientFactory
    {
        private readonly ILogger logger;
        private readonly IMessageFactory messageFactory;

        public ServicingStackEndpointClientFactory(ILogger logger, IMessageFactory messageFactory)
        {
            this.logger = logger;
            this.messageFactory = messageFactory;
        }

        public ServicingStackEndpointClient Create(string name)
        {
            return new ServicingStackEndpointClient(name, logger, messageFactory);
        }
    }
}
