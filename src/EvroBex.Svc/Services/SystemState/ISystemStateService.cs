using System;
using EvroBex.Contracts.Desktop.Messages;

namespace EvroBex.Svc.Services.SystemState
{
    public interface ISystemStateService
    {
        event EventHandler StateChanged;
        void Initialize();
        SystemStateResponse GetSystemState();
    }
}
