using EvroBex.Contracts.Models;
using System.Runtime.Serialization;

namespace EvroBex.Contracts.ApiContracts
{
    /// <summary>
    /// Request that will be saved and act as a user device representing model
    /// </summary>
    [DataContract]
    public class CreateDeviceRequest
    {
        /// <summary>
        /// Customer key is a unique code used to identify the correct shop and customer
        /// </summary>
        [DataMember(Name = "shop_api_key")]
        public string CustomerKey { get; set; }

        /// <summary>
        /// This is a per-customer token, accessible with verification from backend customer settings page
        /// </summary>
        [DataMember(Name = "installer_token")]
        public string InstallerToken { get; set; }

        /// <summary>
        /// Name of the customer that might be shown to user before installation is complete. Leave off if don't have...
        /// </summary>
        [DataMember(Name = "customer_name")]
        public string CustomerName { get; set; }

        /// <summary>
        /// Device options for use with creation. Some parameters may be ommitted and will be generated automatically as needed
        /// </summary>
        [DataMember(Name = "device")]
        public DeviceOptions Device { get; set; }
    }
}
