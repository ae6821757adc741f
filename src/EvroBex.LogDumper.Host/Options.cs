/*
 * These are command-line flags read by CommandLineParser. Mode folds them into one value, and
 * run-once wins when both flags are set.
 */
using CommandLine;

namespace EvroBex.LogDumper.Host
{
    public class Options
    {
        [Option("run-once", Required = false, Default = false)]
        public bool RunOnce { get; set; }

        [Option("send-metrics", Required = false, Default = false)]
        public bool SendMetrics { get; set; }

        public Mode Mode => RunOnce ? Mode.RunOnce : SendMetrics ? Mode.SendMetrics : Mode.Regular;
    }

    public enum Mode
    {
        Regular,
        RunOnce,
        SendMetrics
    }
}
