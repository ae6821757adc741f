/*
 * Servicing stack settings: an update delay in seconds and a list of application version entries
 * that starts empty rather than null.
 */
using EvroBex.Contracts.ServicingStack;
using System.Collections.Generic;

namespace EvroBex.Contracts.Desktop.Config
{
    /// <summary>
    /// Servicing stack configuration
    /// </summary>
    public class ServicingStackConfig : IServicingStackConfig
    {
        public int UpdateDelaySeconds { get; set; }
        public List<PublicApplicationVersionInfo> Applications { get; set; } = new();
    }
}
