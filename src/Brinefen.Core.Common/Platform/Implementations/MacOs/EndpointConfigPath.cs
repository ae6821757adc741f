/*
 * Points the macOS endpoint configuration at endpoints.json inside the settings folder supplied by
 * the injected directory service.
 */
using System.IO;

namespace Brinefen.Core.Common.Platform
{
    public class EndpointConfigPathMac : IEndpointConfigPath
    {
        private readonly IAppDirectoryService _appDirectoryService;
        private const string ConfigFileName = "endpoints.json";
        
        public EndpointConfigPathMac(IAppDirectoryService appDirectoryService) => _appDirectoryService = appDirectoryService;

        public string GetFullFilePath() => Path.Combine(_appDirectoryService.GetSettingsPath(), ConfigFileName);
    }
}
