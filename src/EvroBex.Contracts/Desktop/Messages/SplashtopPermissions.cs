/*
 * Holds one nullable flag, which can be true, false or unset.
 */
namespace EvroBex.Contracts.Desktop.Messages
{
    public class SplashtopPermissions
    {
        public bool? Value { get; set; }
    }
}
