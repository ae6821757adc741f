/*
 * Message that carries a single Message string and nothing else.
 */
namespace EvroBex.Contracts.Desktop.Messages.Cli
{
    public class DisplayAlert
    {

        public string Message { get; set; }
    }
}
