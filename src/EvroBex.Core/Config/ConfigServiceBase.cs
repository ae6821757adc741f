/*
 * Keeps one JSON settings file, named per subclass, in memory as a Payload of type T and in step
 * with disk. Initialize loads the file or creates it, then attaches a file watcher so later edits
 * are re-read by ReloadConfig; Save writes the current Payload back. Both paths remember the last
 * text seen in configRaw, so a reload of unchanged text does nothing, and both raise Updated when
 * the content really changes. Subclasses expose Payload fields as properties and may override
 * CreateConfig to decide what happens when no usable file exists. Initialize must run before
 * Payload is read.
 */
using Newtonsoft.Json;
using Serilog;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;

namespace EvroBex.Core.Config;

public abstract class ConfigServiceBase<T>(
        string name,
        ILogger logger,
        ISettingsPathEnvironment environment,
        IFileSystemTools fileSystemTools)
    : IEditableConfigService, IDisposable
    where T : new()
{
    protected readonly IFileSystemTools fileSystemTools = fileSystemTools;

    protected readonly ILogger logger = logger;

    protected readonly string loggerPrefix = $"ConfigService({name})";

    /// <summary>
    /// The settings directory joined with the subclass file name, so a name of state.json gives
    /// SettingsPath/state.json.
    /// </summary>
    protected readonly string path = Path.Combine(environment.SettingsPath, name);

    /// <summary>
    /// Last text written or read; ReloadConfig compares against it to ignore change notifications
    /// whose content is unchanged, such as the one caused by Save's own write.
    /// </summary>
    private string configRaw;

    private IFileSystemWatcher watcher;


    public event EventHandler Updated;

    protected T Payload { get; set; }

    public void Initialize()
    {
        logger.Information("{loggerPrefix}: Initialization on {path}", loggerPrefix, path);
        if (!fileSystemTools.IsFileExists(path))
        {
            CreateConfig();
        }
        else
        {
            ReloadConfig();

            // Payload can still be null after ReloadConfig when the file is empty, fails to parse
            // or holds JSON null, so creation is tried as for a missing file.
            if (Payload == null)
            {
                CreateConfig();
            }
        }

        // The watcher is attached only after the first load, so every later change goes through
        // ReloadConfig.
        watcher = fileSystemTools.CreateFileSystemWatcher(path);
        watcher.Changed += (sender, args) => ReloadConfig();

        logger.Information("{loggerPrefix}: file watcher created fo {path}", loggerPrefix, path);
    }

    public void Dispose()
    {
        watcher?.Dispose();
    }

    public void Save()
    {
        try
        {
            var raw = JsonConvert.SerializeObject(Payload);

            fileSystemTools.WriteAllText(path, raw, true);
            // Recording the written text makes the change event from this very write hit the
            // same-content check in ReloadConfig instead of parsing again and raising Updated a
            // second time.
            configRaw = raw;

            logger.Information("{loggerPrefix}: config saved to {path} as {@payload}", loggerPrefix, path, Payload);
            Updated?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so callers of Save see no exception and Updated
            // is not raised.
            logger.Error(ex, "{loggerPrefix}: failed to save config", loggerPrefix);
        }
    }

    protected virtual void CreateConfig()
    {
        try
        {
            // Relies on the T : new() constraint; the default-constructed object is what gets
            // written to disk.
            Payload = new();

            Save();

            logger.Information("{loggerPrefix}: config created as {@payload} at {path}", loggerPrefix, Payload, path);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "{loggerPrefix}: failed to create config file", loggerPrefix);
        }
    }

    protected void ReloadConfig()
    {
        try
        {
            // A missing or empty file leaves the current Payload untouched and raises nothing.
            if (!fileSystemTools.IsFileExists(path))
            {
                logger.Warning("{loggerPrefix}: config file not found at {path}", loggerPrefix, path);

                return;
            }

            var raw = fileSystemTools.ReadAllText(path);
            if (string.IsNullOrEmpty(raw))
            {
                logger.Warning("{loggerPrefix}: config file is empty", loggerPrefix);

                return;
            }
            if (raw == configRaw)
            {
                logger.Verbose("{loggerPrefix}: changed config file has same content", loggerPrefix);

                return;
            }

            // configRaw is set before parsing, so if deserialization throws, Payload keeps its
            // previous value and the same text is not parsed again until the file content changes.
            configRaw = raw;
            Payload = JsonConvert.DeserializeObject<T>(configRaw);
            logger.Information("{loggerPrefix}: config loaded as {@config}", loggerPrefix, Payload);

            Updated?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            logger.Fatal(ex, "{loggerPrefix}: failed to load config from {path}", loggerPrefix, path);
        }
    }
}
