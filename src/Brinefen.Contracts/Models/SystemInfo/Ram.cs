/*
 * Describes one memory module. The serialized size is a whole-GB string computed from a byte count
 * that itself stays out of the payload.
 */
namespace Brinefen.Contracts.Models.SystemInfo
{
    using System.Runtime.Serialization;

    [DataContract]
    public class Ram
    {
        /// <summary>
        /// Leaves every property at null; the byte count stays null because it has no setter.
        /// </summary>
        public Ram()
        {
        }

        public Ram(string manufacturer, long? size)
        {
            Manufacturer = manufacturer ?? "";
            Size = size;
            // Shifting right by 30 divides by 2^30 and truncates, so 17179869184 bytes gives "16
            // GB" and 1073741823 bytes gives "0 GB". A null size gives "Unknown".
            SizeGb = size == null ? "Unknown" : $"{size >> 30} GB";
        }

        [DataMember(Name = "manufacturer")]
        public string Manufacturer { get; set; }

        [DataMember(Name = "size")]
        public string SizeGb { get; set; } // GB

#pragma warning disable SA1011 // Closing square brackets should be spaced correctly
        /// <summary>
        /// Kept out of serialization. Being get-only, it is set only by the two-argument
        /// constructor.
        /// </summary>
        [IgnoreDataMember]
#pragma warning restore SA1011 // Closing square brackets should be spaced correctly
        public long? Size { get; } // bytes
    }
}
