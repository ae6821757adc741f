/*
 * Data handed to ActionOnTriggered: the alert settings, the latest sample and the window average
 * that reached the threshold.
 */
using System.Diagnostics;
using Serilog;
using EvroBex.Contracts.Models;
using EvroBex.Core.Tools;

namespace EvroBex.Core.Services.ResourcesUsage;

public class ResourceUsageWatcherTrigger
{
    public AlertOnUsage Properties { get; set; }

    public int LastValue { get; set; }

    public int AverageValue { get; set; }
}
