namespace EvroBex.Contracts.Desktop.Messages
{
	/// <summary>
	/// An empty message to notify plugin that prompt login dialog has to be shown to the user
	/// </summary>
	public class WrongSetupDataRequest
	{
	}
}
