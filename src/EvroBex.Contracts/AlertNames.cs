/*
 * Gathers the string keys used for alert triggers.
 */
namespace EvroBex.Contracts
{
    public static class AlertNames
    {
        public const string Firewall = "firewall_trigger";

        public const string NoAntivirus = "no_av_trigger";

        /// <summary>
        /// This is a static field rather than a const, so it cannot serve as a switch case label or
        /// an attribute argument, and it can be reassigned at run time.
        /// </summary>
        public static string SmartFailure = "smart_failure_trigger";

        public const string LowDiskSpace = "low_hd_space_trigger";

        public static string HddDefragmentation = "hdd_defragmentation_trigger";
    }
}
