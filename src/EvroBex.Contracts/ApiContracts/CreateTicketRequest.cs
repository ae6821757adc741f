using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

// ReSharper disable IdentifierTypo

namespace EvroBex.Contracts.ApiContracts
{
    /// <summary>
    /// Description has EmitDefaultValue set to false, so a null description is left out of the
    /// payload. Every other member is written even when null. IssueType goes out under the key
    /// "problem_type". Properties keys must be custom field names, and each value is sent as a
    /// string.
    /// </summary>
    [DataContract]
    public class CreateTicketRequest
    {
        /// <summary>
        /// The device uuid for creating a ticket
        /// </summary>
        [DataMember(Name = "uuid")]
        public string Uuid { get; set; }

        /// <summary>
        /// The ticket status, defaults to New
        /// </summary>
        [DataMember(Name = "status")]
        public string Status { get; set; }

        /// <summary>
        /// The subject of the ticket
        /// </summary>
        [DataMember(Name = "subject")]
        public string Subject { get; set; }

        /// <summary>
        /// The initial comment body or content on this ticket
        /// </summary>
        [DataMember(Name = "description",EmitDefaultValue = false)]
        public string Description { get; set; }

        /// <summary>
        /// The issue type associated with this ticket
        /// </summary>
        [DataMember(Name = "problem_type")]
        public string IssueType { get; set; }

        /// <summary>
        /// The User id assocated with this ticket
        /// </summary>
        [DataMember(Name = "user_id")]
        public string UserId { get; set; }

        /// <summary>
        /// The Ticket Type ID
        /// </summary>
        [DataMember(Name = "ticket_type_id")]
        public string TicketTypeId { get; set; }

        /// <summary>
        /// Properties to be set as Custom Fields, the name of the custom field must be used
        /// <see cref="Models.ApiContracts.Field.Name"/>
        /// </summary>
        [DataMember(Name = "properties")]
        public Dictionary<string,string> Properties { get; set; }
    }
}
