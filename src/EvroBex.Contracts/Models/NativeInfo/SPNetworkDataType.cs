/*
 * Describes one network service entry, with nested classes for the DHCP, DNS, Ethernet, IPv4, IPv6
 * and proxy sub-objects. Each nested object stays null when its key is absent, and keys with no
 * matching property are skipped unless the serializer settings say otherwise. Most values are kept
 * as raw strings; only the service order is parsed as a number.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EvroBex.Contracts.Models.NativeInfo
{
    public class SPNetworkDataType
    {
        [JsonProperty("_name")]
        public string Name { get; set; }

        [JsonProperty("dhcp")]
        public DhcpImpl Dhcp { get; set; }

        [JsonProperty("DNS")]
        public DNSImpl DNS { get; set; }

        [JsonProperty("Ethernet")]
        public EthernetImpl Ethernet { get; set; }

        [JsonProperty("hardware")]
        public string Hardware { get; set; }

        [JsonProperty("interface")]
        public string Interface { get; set; }

        /// <summary>
        /// ip_address is a JSON array, so several addresses on one service each become a list
        /// element.
        /// </summary>
        [JsonProperty("ip_address")]
        public List<string> IpAddress { get; set; }

        [JsonProperty("IPv4")]
        public IPv4Impl IPv4 { get; set; }

        [JsonProperty("IPv6")]
        public IPv6Impl IPv6 { get; set; }

        [JsonProperty("Proxies")]
        public ProxiesImpl Proxies { get; set; }

        /// <summary>
        /// Parsed as int, so a non-numeric spnetwork_service_order value fails deserialization, and
        /// a missing one leaves 0.
        /// </summary>
        [JsonProperty("spnetwork_service_order")]
        public int SPNetworkServiceOrder { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// DHCP details for the service; each field, including the server and router addresses, is
        /// a single string rather than a list.
        /// </summary>
        public class DhcpImpl
        {
            [JsonProperty("dhcp_domain_name_servers")]
            public string DhcpDomainNameServers { get; set; }

            [JsonProperty("dhcp_message_type")]
            public string DhcpMessageType { get; set; }

            [JsonProperty("dhcp_routers")]
            public string DhcpRouters { get; set; }

            [JsonProperty("dhcp_server_identifier")]
            public string DhcpServerIdentifier { get; set; }

            [JsonProperty("dhcp_subnet_mask")]
            public string DhcpSubnetMask { get; set; }
        }

        /// <summary>
        /// Only ServerAddresses is mapped from the DNS object.
        /// </summary>
        public class DNSImpl
        {
            [JsonProperty("ServerAddresses")]
            public List<string> ServerAddresses { get; set; }
        }

        /// <summary>
        /// MediaOptions is a list while MACAddress and MediaSubType are single strings.
        /// </summary>
        public class EthernetImpl
        {
            [JsonProperty("MACAddress")]
            public string MACAddress { get; set; }

            [JsonProperty("MediaOptions")]
            public List<string> MediaOptions { get; set; }

            [JsonProperty("MediaSubType")]
            public string MediaSubType { get; set; }
        }

        /// <summary>
        /// One extra IPv4 route, used as the element type of IPv4Impl.AdditionalRoutes.
        /// </summary>
        public class AdditionalRoute
        {
            [JsonProperty("DestinationAddress")]
            public string DestinationAddress { get; set; }

            [JsonProperty("SubnetMask")]
            public string SubnetMask { get; set; }
        }

        /// <summary>
        /// IPv4 settings; Addresses, SubnetMasks and AdditionalRoutes are lists, the rest single
        /// strings.
        /// </summary>
        public class IPv4Impl
        {
            [JsonProperty("AdditionalRoutes")]
            public List<AdditionalRoute> AdditionalRoutes { get; set; }

            [JsonProperty("Addresses")]
            public List<string> Addresses { get; set; }

            [JsonProperty("ARPResolvedHardwareAddress")]
            public string ARPResolvedHardwareAddress { get; set; }

            [JsonProperty("ARPResolvedIPAddress")]
            public string ARPResolvedIPAddress { get; set; }

            [JsonProperty("ConfigMethod")]
            public string ConfigMethod { get; set; }

            [JsonProperty("ConfirmedInterfaceName")]
            public string ConfirmedInterfaceName { get; set; }

            [JsonProperty("InterfaceName")]
            public string InterfaceName { get; set; }

            [JsonProperty("NetworkSignature")]
            public string NetworkSignature { get; set; }

            [JsonProperty("Router")]
            public string Router { get; set; }

            [JsonProperty("SubnetMasks")]
            public List<string> SubnetMasks { get; set; }
        }

        /// <summary>
        /// Only ConfigMethod is mapped from the IPv6 object.
        /// </summary>
        public class IPv6Impl
        {
            [JsonProperty("ConfigMethod")]
            public string ConfigMethod { get; set; }
        }

        /// <summary>
        /// FTPPassive is kept as a string, not a bool.
        /// </summary>
        public class ProxiesImpl
        {
            [JsonProperty("ExceptionsList")]
            public List<string> ExceptionsList { get; set; }

            [JsonProperty("FTPPassive")]
            public string FTPPassive { get; set; }
        }
    }
}
