using System.Runtime.Serialization;

namespace EvroBex.Contracts.ApiContracts
{
    /// <summary>
    /// Response from api that represent creation and authentification of a new device
    /// </summary>
    [DataContract]
    public class CreateDeviceResponse
    {
        /// <summary>
        /// Unique device identifier used for logging in events. Passed back to registration api
        /// </summary>
        [DataMember(Name = "uuid")]
        public string Uuid { get; set; }

        /// <summary>
        /// Unique computer identifier, used to help with mapping logs to correct computer if a unique 
        /// computer is created
        /// </summary>
        [DataMember(Name = "computer_uuid")]
        public string ComputerUuid { get; set; }

    }
}
