namespace EvroBex.Contracts.ApiContracts
{
    public class CheckActiveResponse
    {
        public CheckActiveResponse()
        {

        }

        public CheckActiveResponse(bool? active, bool? uninstall)
        {
            Active = active;
            Uninstalled = uninstall;
        }

        public bool? Active { get; set; }
        public bool? Uninstalled { get; set; }
    }
}
