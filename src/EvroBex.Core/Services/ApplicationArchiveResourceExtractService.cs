using System;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json;
using Serilog;
using EvroBex.Contracts.ServicingStack;
using EvroBex.Core.Tools;

namespace EvroBex.Core.Services
{
    public class ApplicationArchiveResourceExtractService : IApplicationVersionInfoExtractService
    {
        private readonly IFileSystemTools _fileSystem;
        private readonly ILogger _logger;

        public ApplicationArchiveResourceExtractService(IFileSystemTools fileSystem, ILogger logger)
        {
            _fileSystem = fileSystem;
            _logger = logger;
        }

        public ApplicationVersionInfo ExtractApplicationVersionInfo(string applicationPath)
        {
            var path = Path.Combine(applicationPath, "meta", "version.json");
            try
            {
                var result = _fileSystem.ReadAllTextAs<ApplicationVersionInfo>(path);
                _logger.Debug("Application version info from {path}: {@versionInfo}", path, result);
                return result;
            }
            catch (Exception e)
            {
                _logger.Information(e, "Failed to read application version info from path {path}", path);
                return null;
            }
        }

        public ApplicationVersionInfo ExtractApplicationVersionInfoFromArchive(string applicationArchivePath)
        {
            _logger.Information("Reading meta info for {archive}", applicationArchivePath);
            var jsonFile = ReadFileFromArchive(applicationArchivePath, "meta/version.json");
            if (jsonFile == null)
            {
                _logger.Information("Application info from {path} not found", applicationArchivePath);
                return null;
            }

            var applicationInfo = JsonConvert.DeserializeObject<ApplicationVersionInfo>(jsonFile);
            _logger.Information("Application version info from {path}: {@versionInfo}", applicationArchivePath, applicationInfo);
            return applicationInfo;
        }

        private string ReadFileFromArchive(string applicationArchivePath, string filePathInArchive)
        {
            if (!_fileSystem.IsFileExists(applicationArchivePath))
            {
                _logger.Warning("application archive was not found at path {applicationArchivePath}", applicationArchivePath);
                return null;
            }
            using var archive = new ZipArchive(_fileSystem.OpenFile(applicationArchivePath));
            var archiveEntry = archive.GetEntry(filePathInArchive);
            if (archiveEntry == null)
            {
                _logger.Warning("{file} was not found in app archive {path}", filePathInArchive, applicationArchivePath);
                return null;
            }

            using var stream = archiveEntry.Open();
            using var reader = new StreamReader(stream);
            var json = reader.ReadToEnd();
            _logger.Debug("Json info from {path}: {json}", applicationArchivePath, json);
            return json;
        }
    }
}
