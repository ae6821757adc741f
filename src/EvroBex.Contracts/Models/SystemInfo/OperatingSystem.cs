/*
 * Operating system details, serialized by DataMember name; the boot time is held as a preformatted
 * string rather than a DateTime.
 */
using System;
using System.Runtime.Serialization;

namespace EvroBex.Contracts.Models.SystemInfo
{
    [DataContract]
    public class OperatingSystem
    {
        /// <summary>
        /// The parameterless constructor leaves every string null for deserializers.
        /// </summary>
        public OperatingSystem()
        {
        }

        public OperatingSystem(string name,
                               string build,
                               DateTime? lastBootTime,
                               string osArchitecture,
                               string windowsReleaseVersion,
                               bool pendingReboot)
        {
            Name                  = name ?? "";
            Build                 = build ?? "";
            // Formats the boot time with DateTimeFormats.Iso8601; a null time gives an empty
            // string, so LastBootTime is never null after this constructor.
            LastBootTime          = lastBootTime?.ToString(DateTimeFormats.Iso8601) ?? "";
            // Unlike Name and Build, these two are not null-coalesced and can stay null.
            OSArchitecture        = osArchitecture;
            WindowsReleaseVersion = windowsReleaseVersion;
            PendingReboot         = pendingReboot;
        }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "build")]
        public string Build { get; set; }

        [DataMember(Name = "last_boot_time")]
        public string LastBootTime { get; set; }

        [DataMember(Name = "os_architecture")]
        public string OSArchitecture { get; set; }

        [DataMember(Name = "pending_reboot")]
        public bool PendingReboot { get; set; }

        [DataMember(Name = "windows_release_version")]
        public string WindowsReleaseVersion { get; set; }
    }
}
