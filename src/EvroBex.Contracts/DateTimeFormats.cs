/*
 * Holds shared custom date and time format strings.
 */
namespace EvroBex.Contracts
{
    public static class DateTimeFormats
    {
        /// <summary>
        /// hh is a 12-hour clock and tt adds the AM or PM designator.
        /// </summary>
        public static readonly string Default = "MM/dd/yyyy - hh:mm:ss tt";

        public static readonly string DefaultDate = "MM/dd/yyyy";

        /// <summary>
        /// Quoting the separators keeps them fixed whatever the culture. K writes Z, an offset or
        /// nothing, depending on the value's kind.
        /// </summary>
        public static readonly string Iso8601 = "yyyy'-'MM'-'dd'T'HH':'mm':'ssK";

        /// <summary>
        /// Same as Iso8601 but with seven fractional-second digits, which keeps full tick
        /// precision.
        /// </summary>
        public static readonly string Roundtrip = "yyyy'-'MM'-'dd'T'HH':'mm':'ss.fffffffK";
    }
}
