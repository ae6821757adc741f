using System.Runtime.Serialization;

namespace EvroBex.Contracts.Models
{
    [DataContract]
    public class FilePusherResponse
    {
        [DataMember(Name = "url")]
        public string Url { get; set; }

        [DataMember(Name = "filename")]
        public string Filename { get; set; }
    }
}
