/*
 * Explicit values 0 to 2 pin each reboot behavior to a fixed number.
 */
namespace EvroBex.Contracts.ApiContracts.WindowsPatchModels
{
    public enum RebootBehavior
    {
        NeverReboots = 0,
        AlwaysRequiresReboot = 1,
        CanRequestReboot = 2,
    }
}
