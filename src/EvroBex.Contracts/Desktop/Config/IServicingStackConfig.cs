/*
 * Holds a settable update delay in seconds and a settable list of application version entries.
 */
using System.Collections.Generic;

using EvroBex.Contracts.ServicingStack;

namespace EvroBex.Contracts.Desktop.Config
{
    public interface IServicingStackConfig
    {
        int UpdateDelaySeconds { get; set; }

        List<PublicApplicationVersionInfo> Applications { get; set; }
    }
}
