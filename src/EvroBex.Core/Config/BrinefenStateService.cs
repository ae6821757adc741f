/*
 * Config service over BrinefenState, given the file name state.json; LastUser reads and writes the
 * payload's LastUser field directly.
 */
using EvroBex.Contracts.Desktop;
using EvroBex.Core.Tools;

namespace EvroBex.Core.Config
{
    using EvroBex.Contracts.Desktop.Config;
    using Serilog;

    public class BrinefenStateService : ConfigServiceBase<BrinefenState>, IBrinefenStateService
    {
        public BrinefenStateService(ILogger logger, IEnvironment environment, IFileSystemTools fileSystemTools) : base("state.json", logger, environment, fileSystemTools)
        {
        }

        public string LastUser
        {
            get => Payload.LastUser;
            set => Payload.LastUser = value;
        }
    }
}
