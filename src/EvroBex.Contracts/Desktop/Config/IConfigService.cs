/*
 * Contract for a config source with an Initialize call and an Updated event.
 */
using System;

namespace EvroBex.Contracts.Desktop.Config
{
    public interface IConfigService
    {
        void Initialize();

        event EventHandler Updated;
    }
}
