namespace EvroBex.Contracts.Desktop.Messages
{
	/// <summary>
	/// Register connection for UI process with the username that user is currently running.
	/// <para>
	/// This message is made for registering UI processes of different logged in host users.
	/// Previously Brinefen had only single UI process that was closed/opened when recieving `logout/login`
	/// messages respectively.
	/// <para>
	/// This system is implemented to serve multiple processes and map them to logged in user,
	/// allowing to send broadcast messages (for example) to only one process, not all.
	/// </para>
	/// <para>
	/// Should be send immediately after the connection to the pipe is established.
	/// </para>
	/// </para>
	/// </summary>
	public class UiProcessRegistration
	{
		/// <summary>
		/// Name of the user that runs UI.
		/// </summary>
		public string Username { get; set; }
	}
}
