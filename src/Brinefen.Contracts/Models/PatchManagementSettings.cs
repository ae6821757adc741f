/*
 * Groups three string arrays, for upgrade, uninstall and install, with no checks or defaults.
 */
namespace Brinefen.Contracts.Models
{
    public class PatchManagementSettings
    {
        public string[] Upgrade { get; set; }
        public string[] Uninstall { get; set; }
        public string[] Install { get; set; }
    }
}
