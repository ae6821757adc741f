/*
 * Gets the device UUID on Windows from the injected registry service rather than from a file.
 */
using CSharpFunctionalExtensions;
using ZenveVia.Common.Tools;

namespace Brinefen.Core.Common.Platform
{
    public class ClientDataServiceWindows : IClientDataService
    {
        private readonly IBrinefenRegistryServiceBase _registryService;
        
        public ClientDataServiceWindows(IBrinefenRegistryServiceBase registryService)
        {
            _registryService = registryService;
        }

        public Result<string> TryGetUuid() => ResultExt.Try(GetUuid);
        
        /// <summary>
        /// MapError replaces any error from the registry service with this fixed message, so the
        /// original reason is not passed on.
        /// </summary>
        private Result<string> GetUuid() => _registryService.GetUuid()
            .MapError("Unable to get UUID on Windows");
    }
}
