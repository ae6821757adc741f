/*
 * One antivirus product. The parameterless constructor leaves all strings null; the other two
 * replace a null name with an empty string.
 */
using System.Runtime.Serialization;

namespace EvroBex.Contracts.Models.SystemInfo
{
    [DataContract]
    public class Antivirus
    {
        public Antivirus()
        {
        }

        public Antivirus(string name)
        {
            Name = name ?? "";
            // Name-only products get the text No version; MachineId and InstanceId are set by no
            // constructor.
            Version = "No version";
        }

        public Antivirus(string name, string version)
        {
            Name = name ?? "";
            Version = version ?? "";
        }

        [DataMember(Name   = "version")]
        public string Version { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "machine_id")]
        public string MachineId { get; set; }

        [DataMember(Name = "instance_id")]
        public string InstanceId { get; set; }
    }
}
