/*
 * One firewall entry: its _name and global state string, kept unparsed.
 */
using Newtonsoft.Json;

namespace EvroBex.Contracts.Models.NativeInfo
{
    public class SPFirewallDataType
    {
        [JsonProperty("_name")]
        public string Name { get; set; }

        [JsonProperty("spfirewall_globalstate")]
        public string GlobalState { get; set; }
    }
}
