/*
 * Holds the logger, message factory, applications service, file-system and process tools taken by
 * its constructor and passes them all, with a caller-given name, to each new
 * ServicingStackEndpointService, so callers supply only the name. Each Create call builds a
 * separate instance.
 */
using EvroBex.Core.Communication;
using EvroBex.Core.Tools;
using Serilog;

namespace EvroBex.Core.ServiceHost
{
    public class ServicingStackEndpointServiceFactory
    {
        private readonly ILogger logger;
        private readonly IMessageFactory messageFactory;
        private readonly ApplicationsService applicationsService;
        private readonly IFileSystemTools fileSystemTools;
        private readonly IProcessTools processTools;

        public ServicingStackEndpointServiceFactory(ILogger logger, IMessageFactory messageFactory, ApplicationsService applicationsService, IFileSystemTools fileSystemTools, IProcessTools processTools)
        {
            this.logger = logger;
            this.messageFactory = messageFactory;
            this.applicationsService = applicationsService;
            this.fileSystemTools = fileSystemTools;
            this.processTools = processTools;
        }

        public ServicingStackEndpointService Create(string name)
        {
            return new ServicingStackEndpointService(name, logger, messageFactory, applicationsService, fileSystemTools, processTools);
        }
    }
}
