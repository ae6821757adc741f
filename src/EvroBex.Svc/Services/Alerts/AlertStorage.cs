using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Serilog;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.Models;

namespace EvroBex.Svc.Services.Alerts;

/// <summary>
///     The last result of each alert by its name, kept in alerts.json of the settings, so that an alert opened on the
///     backend before a restart is cleared after it
/// </summary>
public class AlertStorage : IAlertStorage
{
    private readonly ILogger logger;
    private readonly string path;
    private Dictionary<string, AlertInfo> alerts = new();

    public AlertStorage(ILogger logger, ISettingsPathEnvironment environment)
    {
        this.logger = logger;
        path = Path.Combine(environment.SettingsPath, "alerts.json");
    }

    public event EventHandler Updated;

    public AlertInfo this[string name]
    {
        get
        {
            lock (alerts)
                return alerts.GetValueOrDefault(name);
        }
        set
        {
            lock (alerts)
            {
                alerts[name] = value;
                Save();
            }

            Updated?.Invoke(this, EventArgs.Empty);
        }
    }

    public AlertInfo[] GetAllAlerts()
    {
        lock (alerts)
            return alerts.Values.ToArray();
    }

    public void Initialize()
    {
        try
        {
            if (File.Exists(path))
                alerts = JsonConvert.DeserializeObject<Dictionary<string, AlertInfo>>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception e)
        {
            logger.Warning(e, "Can't read the stored alerts from {path}", path);
        }
    }

    private void Save()
    {
        try
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(alerts));
        }
        catch (Exception e)
        {
            logger.Warning(e, "Can't store the alerts to {path}", path);
        }
    }
}
