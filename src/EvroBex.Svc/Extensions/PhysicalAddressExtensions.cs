/*
 * Formats a hardware address as uppercase hex byte pairs joined by dashes, so bytes 0x0A and 0x1B
 * give "0A-1B". An empty address gives an empty string.
 */
using System.Net.NetworkInformation;
using System.Text;

namespace System.Net.NetworkInformation
{
    public static class PhysicalAddressExtensions
    {
        public static string ToStringDash(this PhysicalAddress self)
        {
            var sb = new StringBuilder();

            foreach (byte b in self.GetAddressBytes())
            {
                int x = (b >> 4) & 0xf;
                for (int i = 0; i < 2; i++)
                {
                    if (x < 10)
                    {
                        sb.Append((char)(x + '0'));
                    } else
                    {
                        sb.Append((char)(x + 'A' - 10));
                    }
                    x = b & 0xf;
                }
                sb.Append('-');
            }

            // Removes the dash left after the last byte. The guard stops this from going below
            // zero when there are no bytes.
            if (sb.Length > 0)
                --sb.Length;

            return sb.ToString();
        }
    }
}
