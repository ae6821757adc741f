/*
 * Declares a read-write Uuid string, so callers can both read and replace the value.
 */
namespace EvroBex.Core.Services
{
    public interface IComputerUuidService
    {
        string Uuid { get; set; }
    }
}
