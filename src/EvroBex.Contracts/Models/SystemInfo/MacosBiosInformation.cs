/*
 * macOS firmware details as four strings: SMC and boot ROM versions, as in SPHardwareDataType, and
 * iBridge build and model, as in SPiBridgeDataType.
 */
using System.Runtime.Serialization;

namespace EvroBex.Contracts.Models.SystemInfo
{
    [DataContract]
    public class MacosBiosInformation
    {
        [DataMember(Name = "smc_version")]
        public string SmcVersion { get; set; }

        [DataMember(Name = "boot_rom_version")]
        public string BootRomVersion { get; set; }

        [DataMember(Name = "ibridge_build")]
        public string IBridgeBuild { get; set; }

        [DataMember(Name = "ibridge_model")]
        public string IBridgeModel { get; set; }
    }
}
