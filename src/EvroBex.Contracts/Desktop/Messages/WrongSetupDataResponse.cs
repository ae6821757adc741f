/*
 * Response that carries one boolean, Cancel, which is false unless it is set.
 */
namespace EvroBex.Contracts.Desktop.Messages
{
	public class WrongSetupDataResponse
	{
		public bool Cancel { get; set; }
	}
}
