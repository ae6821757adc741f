using System;
using EvroBex.Contracts.Models;

namespace EvroBex.Svc.Services.Alerts;

public interface IAlertStorage
{
    event EventHandler Updated;
    AlertInfo[] GetAllAlerts();
    AlertInfo this[string name] { get; set; }
    void Initialize();
}
