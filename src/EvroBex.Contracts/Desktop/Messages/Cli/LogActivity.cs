/*
 * Message that pairs a text Message with an EventName string.
 */
namespace EvroBex.Contracts.Desktop.Messages.Cli
{
    public class LogActivity
    {
        public string Message { get; set; }
        public string EventName { get; set; }
    }
}
