/*
 * Loads a settings file of any type T from JSON in three steps: check that it exists, read the
 * text, then deserialize with Newtonsoft.Json. The first step that fails becomes a failed Result
 * naming the path.
 */
using Jalmetec.Tools;
using CSharpFunctionalExtensions;
using Newtonsoft.Json;
using ZenveVia.Common.Tools;

namespace Brinefen.Core.Common.Settings
{
    public class ConfigService<T> : IConfigService<T>
    {
        private readonly IFilesService _filesService;

        public ConfigService(IFilesService fileService)
        {
            _filesService = fileService;
        }

        public Result<T> TryReadSettings(string fullFilePath) => ResultExt.Try(() => ReadSettings(fullFilePath));

        private Result<T> ReadSettings(string fullFilePath)
        {
            var fileExists = _filesService.FileExists(fullFilePath);

            // A failed existence check and a missing file both produce the same message.
            if (fileExists.IsFailure || !fileExists.Value) return Result.Fail<T>($"Unable to find settings file at '{fullFilePath}'");

            var readConfigFile = _filesService.ReadAllText(fullFilePath);

            // An empty file counts as unreadable, and the underlying error is appended only when
            // the read itself failed.
            if (readConfigFile.IsFailure || string.IsNullOrEmpty(readConfigFile.Value)) return Result.Fail<T>($"Unable to read settings file at '{fullFilePath}'. {(readConfigFile.IsFailure ? readConfigFile.Error : string.Empty)}");

            // The JSON literal null deserializes to null for a reference type and so falls to the
            // failure branch below.
            var deserialized = JsonConvert.DeserializeObject<T>(readConfigFile.Value);

            return deserialized != null
                 ? Result.Ok(deserialized)
                 : Result.Fail<T>($"Failed to deserialize '{fullFilePath}' settings file");
        }
    }
}
