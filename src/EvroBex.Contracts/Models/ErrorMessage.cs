/*
 * Holds the title and body of an error message, read from the keys error_title and error_body.
 */
using System.Runtime.Serialization;

namespace EvroBex.Contracts.Models
{
    [DataContract]
    public class ErrorMessage
    {
#pragma warning disable SA1011 // Closing square brackets should be spaced correctly
        [DataMember(Name = "error_body")]
#pragma warning restore SA1011 // Closing square brackets should be spaced correctly
        public string Body { get; set; }

#pragma warning disable SA1011 // Closing square brackets should be spaced correctly
        [DataMember(Name = "error_title")]
#pragma warning restore SA1011 // Closing square brackets should be spaced correctly
        public string Title { get; set; }
    }
}
