/*
 * Six-byte signature written into and checked on every message header.
 */
namespace EvroBex.Core.Communication
{
    public class Constants
    {
        public static readonly byte[] BrinefenMessageSignature = { 83, 89, 78, 67, 82, 79}; // BRINEFEN
    }
}
