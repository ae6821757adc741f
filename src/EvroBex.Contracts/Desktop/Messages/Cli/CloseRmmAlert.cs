namespace EvroBex.Contracts.Desktop.Messages.Cli
{
	/// <summary>
	/// Selects the alert by Category alone. CloseAlertTicket defaults to false.
	/// </summary>
	public class CloseRmmAlert
	{

		/// <summary>
		/// The alert category to close
		/// </summary>
		public string Category { get; set; }

		/// <summary>
		/// Whether the related ticket should be closed as well
		/// </summary>
		public bool CloseAlertTicket { get; set; }

	}
}
