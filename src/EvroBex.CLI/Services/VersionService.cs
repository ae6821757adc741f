/*
 * Reports the CLI's version alongside the versions of other installed applications, read from
 * versions.json in the settings directory. GetApplicationVersion gets a name-to-Version map from
 * GetApplicationsVersion, which adds a "cli" entry from IApplicationInfoTools when the file lacks
 * one. Non-verbose output is the single highest version; verbose output is a multi-line listing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Serilog;
using EvroBex.Contracts.Desktop;
using EvroBex.Core.Tools;

namespace EvroBex.CLI.Services;

public class VersionService : IVersionService
{
    private readonly IApplicationInfoTools _applicationInfoTools;
    private readonly ISettingsPathEnvironment _environment;
    private readonly IFileSystemTools _fileSystemTools;
    private readonly ILogger _logger;

    public VersionService(ILogger logger, IFileSystemTools fileSystemTools, ISettingsPathEnvironment environment, IApplicationInfoTools applicationInfoTools)
    {
        _logger = logger;
        _environment = environment;
        _fileSystemTools = fileSystemTools;
        _applicationInfoTools = applicationInfoTools;
    }

    /// <summary>
    /// Non-verbose: Max compares Version values component by component, so {cli: 1.2.0, agent:
    /// 1.10.0} returns "1.10.0". Verbose: the header "EvroBex.CLI 1.2.0" is followed by one "\n  -
    /// name version" line per entry, sorted by key with cli included, and a trailing newline.
    /// </summary>
    public string GetApplicationVersion(bool verbose = false)
    {
        var versions = GetApplicationsVersion();
        if (!verbose)
        {
            return versions.Values.Max()?.ToString();
        }

        var output = $"EvroBex.CLI {versions["cli"]}";
        output = versions
            .OrderBy(entry => entry.Key)
            .Aggregate(output, (current, pair) => current + $"\n  - {pair.Key} {pair.Value}");
        output += "\n";
        return output;
    }

    /// <summary>
    /// A null deserialization result becomes an empty map. A "cli" entry stored in the file is kept
    /// over the current application version. Any exception is logged as a warning and yields a map
    /// holding only "cli".
    /// </summary>
    private Dictionary<string, Version> GetApplicationsVersion()
    {
        try
        {
            var path = Path.Combine(_environment.SettingsPath, "versions.json");
            var versions = _fileSystemTools.ReadAllTextAs<Dictionary<string, Version>>(path) ?? new Dictionary<string, Version>();
            if (!versions.ContainsKey("cli"))
            {
                versions.Add("cli", _applicationInfoTools.GetCurrentApplicationVersion());
            }

            return versions;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Can't read versions of installed applications");
            return new Dictionary<string, Version>
            {
                { "cli", _applicationInfoTools.GetCurrentApplicationVersion() }
            };
        }
    }
}
