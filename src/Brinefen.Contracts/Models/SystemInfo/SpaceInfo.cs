/*
 * Reports a volume's size and free space in whole GB, plus free space as a percentage, all
 * computed once in the constructor.
 */
namespace Brinefen.Contracts.Models.SystemInfo
{
    using System.Numerics;
    using System.Runtime.Serialization;

    [DataContract]
    public class SpaceInfo
    {
        public SpaceInfo()
        {
        }

        public SpaceInfo(BigInteger sizeInBytes, BigInteger freeInBytes)
        {
            // BigInteger shifts by 30 truncate toward zero, so 1.9 GiB is reported as "1".
            SizeGb = (sizeInBytes >> 30).ToString();
            FreeGb = (freeInBytes >> 30).ToString();
            // Integer division truncates: 500 GiB with 123 GiB free gives 100*123/500 = 24, not
            // 24.6. A size of zero or less gives 0, which avoids BigInteger's divide-by-zero
            // exception.
            FreePercent = sizeInBytes > 0 ? (int)(100 * freeInBytes / sizeInBytes) : 0;
        }

        [DataMember(Name = "size_gb")]
        public string SizeGb { get; }

        [DataMember(Name = "free_gb")]
        public string FreeGb { get; }

        [DataMember(Name = "free_percent")]
        public int FreePercent { get; }
    }
}
