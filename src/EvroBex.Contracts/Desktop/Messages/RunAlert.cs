/*
 * A request that names an alert by string, and a response that carries an AlertInfo.
 */
using EvroBex.Contracts.Models;

namespace EvroBex.Contracts.Desktop.Messages
{
    public class RunAlertRequest
    {
        public string AlertName { get; set; }
    }

    public class RunAlertResponse
    {
        public AlertInfo AlertInfo { get; set; }
    }
}
