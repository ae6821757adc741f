/*
 * Describes one network adapter for serialization. Names, addresses, DHCP details and lease times
 * are plain strings whose format is not checked here. Only the DHCP, autoconfiguration and primary
 * flags are booleans.
 */
namespace Brinefen.Contracts.Models.SystemInfo
{
    using System.Runtime.Serialization;

    [DataContract]
    public class NetworkAdapter
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; }

        /// <summary>
        /// A single string, so an adapter with several IPv4 addresses needs them joined or reduced
        /// to one before it is stored here.
        /// </summary>
        [DataMember(Name = "ipv4")]
        public string Ipv4 { get; set; }

        [DataMember(Name = "ipv6")]
        public string Ipv6 { get; set; }

        [DataMember(Name = "subnet")]
        public string Subnet { get; set; }

        [DataMember(Name = "gateway")]
        public string Gateway { get; set; }

        /// <summary>
        /// There are only two DNS slots, so at most two servers per adapter can be reported.
        /// </summary>
        [DataMember(Name = "dns1")]
        public string Dns1 { get; set; }

        [DataMember(Name = "dns2")]
        public string Dns2 { get; set; }

        [DataMember(Name = "dhcp_server")]
        public string DhcpServer { get; set; }

        [DataMember(Name = "physical_address")]
        public string PhysicalAddress { get; set; }

        /// <summary>
        /// Lease times are kept as preformatted strings rather than dates, so whoever fills them
        /// sets the format.
        /// </summary>
        [DataMember(Name = "lease_obtained")]
        public string LeaseObtained { get; set; }

        [DataMember(Name = "lease_expires")]
        public string LeaseExpires { get; set; }

        [DataMember(Name = "dhcp_enabled")]
        public bool DhcpEnabled { get; set; }

        [DataMember(Name = "autoconfiguration_enabled")]
        public bool AutoconfigurationEnabled { get; set; }

        /// <summary>
        /// Nothing in this type makes sure that only one adapter in a list has this flag set.
        /// </summary>
        [DataMember(Name = "is_primary")]
        public bool IsPrimary { get; set; }
    }
}
