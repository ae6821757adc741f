/*
 * Holds two nullable flags, Active and Uninstalled; the empty constructor leaves both null and the
 * other constructor sets both together.
 */
namespace EvroBex.Contracts.ApiContracts
{
    public class CheckActiveResponse
    {
        public CheckActiveResponse()
        {

        }

        public CheckActiveResponse(bool? active, bool? uninstalled)
        {
            Active = active;
            Uninstalled = uninstalled;
        }

        public bool? Active { get; set; }
        public bool? Uninstalled { get; set; }
    }
}
