/*
 * Message with a title, a text, and a boolean named LogActivity.
 */
namespace EvroBex.Contracts.Desktop.Messages.Cli
{
    public class BroadcastMessage
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public bool LogActivity { get; set; }
    }
}
