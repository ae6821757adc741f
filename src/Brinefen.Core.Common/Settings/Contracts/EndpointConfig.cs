/*
 * Holds the environment name, API URL and Rollbar token read from the endpoint configuration JSON.
 */
namespace Brinefen.Core.Common.Settings.Contracts
{
    public class EndpointConfig
    {
        public string Environment { get; set; }
        public string ApiUrl { get; set; }
        public string RollbarToken { get; set; }
    }
}
