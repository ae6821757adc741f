/*
 * Holds the content and ticket settings of a contact form. The parameterized constructor fills
 * most members, and each of those has a private setter. DefaultError and CustomFields keep public
 * setters and are not set by any constructor. Every member is a DataContract member with a
 * snake_case wire key.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using EvroBex.Contracts.JsonConverters;

namespace EvroBex.Contracts.Models
{

    [DataContract]
    public class ContactFormPolicy
    {
        /// <summary>
        /// Sets TicketProblemType to an empty string so that a form built in code has no null
        /// there. DataContractSerializer skips constructors, so this does not happen on that path.
        /// </summary>
        public ContactFormPolicy()
        {
            TicketProblemType = "";
        }

        /// <summary>
        /// Copies every argument as given, nulls included, with no validation.
        /// </summary>
        public ContactFormPolicy(
            string name,
            string logoUrl,
            string instructionsTitle,
            string instructionsBody,
            string successTitle,
            string successBody,
            int? ticketAssigneeId,
            string ticketProblemType,
            int? ticketTypeId,
            bool? requireName,
            RequestFormFieldRequirements? otherFieldRequirements)
        {
            LogoUrl = logoUrl;
            // The name argument is stored in Name, which is sent under the key title.
            Name = name;
            InstructionsTitle = instructionsTitle;
            InstructionsBody = instructionsBody;
            SuccessTitle = successTitle;
            SuccessBody = successBody;
            // The assignee id is stored in UserId and sent as user_id.
            UserId = ticketAssigneeId;
            TicketProblemType = ticketProblemType;
            TicketTypeId = ticketTypeId;
            RequireName = requireName;
            OtherFieldRequirements = otherFieldRequirements;
        }

        /// <summary>
        /// Neither constructor sets Id, so it keeps its default of 0 unless deserialization
        /// supplies a value.
        /// </summary>
        [DataMember(Name = "id")]
        public int Id { get; private set; }

        [DataMember(Name = "title")]
        public string Name { get; private set; }

        [DataMember(Name = "logo_url")]
        public string LogoUrl { get; private set; }

        [DataMember(Name = "instructions_title")]
        public string InstructionsTitle { get; private set; }

        [DataMember(Name = "instructions_body")]
        public string InstructionsBody { get; private set; }

        [DataMember(Name = "success_title")]
        public string SuccessTitle { get; private set; }

        [DataMember(Name = "success_body")]
        public string SuccessBody { get; private set; }

        [DataMember(Name = "user_id")]
        public int? UserId { get; private set; }

        [DataMember(Name = "ticket_problem_type")]
        public string TicketProblemType { get; private set; }

        [DataMember(Name = "ticket_type_id")]
        public int? TicketTypeId { get; private set; }

        [DataMember(Name = "require_name")]
        public bool? RequireName { get; private set; }

        /// <summary>
        /// Not set by either constructor, so it is null until assigned or deserialized.
        /// </summary>
        [DataMember(Name = "default_error")]
        public ErrorMessage DefaultError { get; set; }

        [DataMember(Name = "custom_fields")]
        public Dictionary<string, string> CustomFields { get; set; }

#pragma warning disable SA1011 // Closing square brackets should be spaced correctly
        /// <summary>
        /// Newtonsoft reads this nullable enum through StringEnumSafeConverter; the other
        /// serializer uses only the DataMember name.
        /// </summary>
        [DataMember(Name = "field_requirements")]
        [JsonConverter(typeof(StringEnumSafeConverter))]
#pragma warning restore SA1011 // Closing square brackets should be spaced correctly
        public RequestFormFieldRequirements? OtherFieldRequirements { get; private set; }
    }
}
