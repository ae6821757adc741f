/*
 * Turns three optional dates into fixed-format strings once, in the constructor. The properties
 * are get-only, so the strings cannot change after construction.
 */
namespace Brinefen.Contracts.Models.SystemInfo
{
    using System;
    using System.Runtime.Serialization;
    using EvroBex.Contracts;

    [DataContract]
    public class InstallDatesInfo
    {
        public InstallDatesInfo(
            DateTime? osInstall = default,
            DateTime? biosRelease = default,
            DateTime? systemVolume = default)
        {
            OsInstall = FormatDateTime(osInstall);
            BiosRelease = FormatDateTime(biosRelease);
            SystemVolume = FormatDateTime(systemVolume);
        }

        [DataMember(Name = "os_install")]
        public string OsInstall { get; }

        [DataMember(Name = "bios_release")]
        public string BiosRelease { get; }

        [DataMember(Name = "system_volume")]
        public string SystemVolume { get; }

        /// <summary>
        /// A null date becomes the empty string. Otherwise the Iso8601 pattern applies: a UTC
        /// 2020-03-05 14:07:09 gives "2020-03-05T14:07:09Z", a Local kind adds its offset such as
        /// "+02:00", and an Unspecified kind adds nothing after the seconds.
        /// </summary>
        private static string FormatDateTime(DateTime? dateTime)
        {
            return dateTime?.ToString(DateTimeFormats.Iso8601) ?? "";
        }
    }
}
