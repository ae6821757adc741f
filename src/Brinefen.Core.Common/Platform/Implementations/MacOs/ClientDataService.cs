/*
 * Reads the device UUID on macOS from a JSON file in the settings folder, and turns a missing
 * file, unreadable JSON or blank UUID into a failed Result instead of a value. The path comes from
 * the injected directory service, and the file is parsed into the nested DeviceConfig holder.
 */
using System.IO;
using CSharpFunctionalExtensions;
using Jalmetec.Tools;
using ZenveVia.Common.Tools;

namespace Brinefen.Core.Common.Platform
{
    public class ClientDataServiceMac : IClientDataService
    {
        public class DeviceConfig
        {
            /// <summary>
            /// Starts out empty, so a file without this field still deserializes but then fails the
            /// UUID check.
            /// </summary>
            public string DeviceUuid = "";
        }

        private readonly IFilesService _filesService;
        private readonly IAppDirectoryService _appDirectoryService;

        public ClientDataServiceMac(IFilesService filesService, IAppDirectoryService appDirectoryService)
        {
            _filesService = filesService;
            _appDirectoryService = appDirectoryService;
        }

        public Result<string> TryGetUuid() => ResultExt.Try(GetUuid);

        private Result<string> GetUuid()
        {
            var configFilePath = Path.Combine(_appDirectoryService.GetSettingsPath(), SettingsFileName);

            return _filesService.TryReadJson<DeviceConfig>(configFilePath)
                .OnSuccess(device => Result.Create(
                    device != null && !device.DeviceUuid.IsNoe(),
                    device?.DeviceUuid,
                    "Deserialized config file missing uuid"));
        }

        private static string SettingsFileName => "device.json";
    }
}
