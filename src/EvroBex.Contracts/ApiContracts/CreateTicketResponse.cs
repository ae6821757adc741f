/*
 * Data contract with one member, serialized under the name "ticket", holding a Ticket.
 */
using System.Runtime.Serialization;

namespace EvroBex.Contracts.ApiContracts
{
    [DataContract]
    public class CreateTicketResponse
    {
        /// <summary>
        /// The ticket
        /// </summary>
        [DataMember(Name = "ticket")]
        public Ticket Ticket { get; set; }
    }
}
