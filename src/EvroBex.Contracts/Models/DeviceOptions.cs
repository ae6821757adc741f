/*
 * Holds the options sent when a device registers: installer token, customer and policy ids,
 * customer contact details, applications and requestable alerts.
 */
using System.Runtime.Serialization;

namespace EvroBex.Contracts.Models
{
    [DataContract]
    public class DeviceOptions
    {
        [DataMember(Name = "installer_token")]
        public string InstallerToken { get; set; }

#pragma warning disable SA1011 // Closing square brackets should be spaced correctly
        /// <summary>
        /// The ids are nullable, so an unset id is distinct from zero.
        /// </summary>
        [DataMember(Name = "customer_id")]
        public int? CustomerId { get; set; }
#pragma warning restore SA1011 // Closing square brackets should be spaced correctly

#pragma warning disable SA1011 // Closing square brackets should be spaced correctly
        [DataMember(Name = "policy_id")]
        public int? PolicyId { get; set; }
#pragma warning restore SA1011 // Closing square brackets should be spaced correctly

        [DataMember(Name = "customer_company_name")]
        public string CustomerCompanyName { get; set; }

        [DataMember(Name = "customer_name")]
        public string CustomerName { get; set; }

        [DataMember(Name = "customer_email")]
        public string CustomerEmail { get; set; }

#pragma warning disable SA1011 // Closing square brackets should be spaced correctly
        [DataMember(Name = "folder_id")]
        public int? FolderId { get; set; }
#pragma warning restore SA1011 // Closing square brackets should be spaced correctly

#pragma warning disable SA1011 // Closing square brackets should be spaced correctly
        /// <summary>
        /// A plain bool, so an absent value reads as false.
        /// </summary>
        [DataMember(Name = "customer_installed")]
#pragma warning restore SA1011 // Closing square brackets should be spaced correctly
        public bool CustomerInstalled { get; set; }

        [DataMember(Name = "customer_phone_number")]
        public string CustomerPhoneNumber { get; set; }

        /// <summary>
        /// Typed as object[], so its elements carry no fixed shape at this level.
        /// </summary>
        [DataMember(Name = "applications")]
        public object[] Applications { get; set; }

        /// <summary>
        /// A string array here, while Device uses a List for the same key.
        /// </summary>
        [DataMember(Name = "requestable_alerts")]
        public string[] RequestableAlerts { get; set; }

        [DataMember(Name = "computer_uuid")]
        public string ComputerUuid { get; set; }

        /// <summary>
        /// Has an expression body and no setter, so every instance reports "mac" whatever a payload
        /// holds.
        /// </summary>
        [DataMember(Name = "agent_type")]
        public string AgentType => "mac";
    }
}
