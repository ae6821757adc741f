/*
 * One installed application; every field, including the installation date, is a string, so no date
 * parsing or format checking happens here.
 */
using System.Runtime.Serialization;

namespace EvroBex.Contracts.Models.SystemInfo
{
    [DataContract]
    public class InstalledApplication
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "vendor")]
        public string Vendor { get; set; }

        [DataMember(Name = "installation_date")]
        public string InstallationDate { get; set; }

        [DataMember(Name = "location")]
        public string Location { get; set; }

        [DataMember(Name = "version")]
        public string Version { get; set; }
    }
}
