using SimpleBase;

namespace EvroBex.ServicingStack.Host
{
  public static class Base32Tools
  {
    /// <summary>
    /// Decodes RFC 4648 base32 (A-Z, 2-7), padded or not, as it appears in the pkg file name.
    /// </summary>
    public static byte[] FromBase32String(string encoded)
    {
      return Base32.Rfc4648.Decode(encoded);
    }
  }
}
