/*
 * Keeps the computer UUID in a property-list file and caches it in memory. Reading Uuid parses the
 * file on first use through Load. Setting a different value stores it and writes a new plist
 * through Save, while an equal value is ignored.
 */
using System;
using Claunia.PropertyList;

using Serilog;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;

namespace EvroBex.Svc.Services
{
    public class ComputerUuidService : IComputerUuidService
    {
        private const string PlistPath = "/Library/Preferences/com.callator.plist";

        private readonly IFileSystemTools fileSystemTools;
        private readonly ILogger logger;

        private string? uuid;

        public ComputerUuidService(
            ILogger logger,
            IFileSystemTools fileSystemTools)
        {
            this.logger = logger;
            this.fileSystemTools = fileSystemTools;
        }

        public string? Uuid
        {
            // A null result is not cached, so each read repeats Load until a value is found or
            // set.
            get => uuid ?? (uuid = Load());

            set
            {
                if (uuid == value)
                {
                    return;
                }

                uuid = value;

                Save();
            }
        }

        private string? Load()
        {
            try
            {
                var plist = (NSDictionary)PropertyListParser.Parse(fileSystemTools.OpenFile(PlistPath));
                var uuidValue = (NSString?)plist.Get("computerUuid");
                // If the key is absent, uuidValue is null and the dereference throws into the
                // catch, so Load returns null.
                logger.Information("computer uuid loaded as {computerUuid} from plist", uuidValue!.Content);
                return uuidValue.Content;
            }
            catch (Exception e)
            {
                logger.Warning(e, "Failed to load ComputerUuidService");
                return null;
            }
        }

        private void Save()
        {
            try
            {
                // Setting Uuid to null clears the cached value but leaves the file as it is.
                if (uuid == null) return;

                var plist = new NSDictionary();
                plist.Add("computerUuid", uuid);
                var xml = plist.ToXmlPropertyList();

                fileSystemTools.WriteAllText(PlistPath, xml, true);
                logger.Information("Computer UUID `{uuid}` saved", uuid);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to save ComputerUuidService");
            }
        }
    }
}
