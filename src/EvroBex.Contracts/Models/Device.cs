/*
 * Describes a device record as exchanged over the wire, including customer details, two
 * identifiers, two option containers, messages and a reboot flag.
 */
using System.Collections.Generic;
using Brinefen.Contracts.Models;
using System.Runtime.Serialization;
using EvroBex.Contracts.JsonConverters;
using Newtonsoft.Json;

namespace EvroBex.Contracts.Models
{
    [DataContract]
    public class Device
    {
        [DataMember(Name = "active")]
        public bool Active { get; set; }

        /// <summary>
        /// A List of strings here, while DeviceOptions carries the same key as a string array.
        /// </summary>
        [DataMember(Name = "requestable_alerts")]
        public List<string> RequestableAlerts { get; set; }

        [DataMember(Name = "customer_name")]
        public string CustomerName { get; set; }

        [DataMember(Name = "customer_email")]
        public string CustomerEmail { get; set; }

        [DataMember(Name = "install_date")]
        public string InstallDate { get; set; }

        [DataMember(Name = "customer_phone_number")]
        public string CustomerPhoneNumber { get; set; }

        [DataMember(Name = "language")]
        public string Language { get; set; }

        /// <summary>
        /// Two separate identifiers are kept: uuid and computer_uuid.
        /// </summary>
        [DataMember(Name = "uuid")]
        public string Uuid { get; set; }

        [DataMember(Name = "computer_uuid")]
        public string ComputerUuid { get; set; }

        /// <summary>
        /// The initializers give non-null option objects when a Device is constructed. Newtonsoft's
        /// default object-creation handling fills these existing instances. DataContractSerializer
        /// skips initializers, so on that path they stay null unless the payload contains them.
        /// </summary>
        [DataMember(Name = "brinefen_options")]
        public BrinefenOptions BrinefenOptionStorage { get; set; } = new BrinefenOptions();

        [DataMember(Name = "jalmetec_options")]
        public JalmetecOptions JalmetecOptionsStorage { get; set; } = new JalmetecOptions();

#pragma warning disable SA1011 // Closing square brackets should be spaced correctly
        [DataMember(Name = "time_trigger_interval")]
#pragma warning restore SA1011 // Closing square brackets should be spaced correctly
        public int TimeTriggerInterval { get; set; }

        /// <summary>
        /// Left null until assigned or deserialized; no initializer here.
        /// </summary>
        [DataMember(Name = "messages")]
        public List<string> Messages { get; set; }

        [DataMember(Name = "reboot")]
        public bool Reboot { get; set; }
    }
}
