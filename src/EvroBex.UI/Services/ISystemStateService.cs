/*
 * Exposes a settable system state, a change event and an asynchronous Initialize step.
 */
using EvroBex.Contracts.Desktop.Models;

namespace EvroBex.UI.Services;

public interface ISystemStateService
{
    event EventHandler? StateChanged;

    SystemState State { get; set; }

    Task Initialize();
}
