namespace EvroBex.Contracts.Desktop.Messages.Cli
{
	public class CreateRmmAlert
	{
		/// <summary>
		/// Category of the alert
		/// </summary>
		public string Category { get; set; }

		/// <summary>
		/// Body of the alert
		/// </summary>
		public string Body { get; set; }
	}

	/// <summary>
	/// Result defaults to false, so an unset response reads as failure.
	/// </summary>
	public class CreateRmmAlertResponse
	{
		/// <summary>
		/// Indicated if the creation of tha alert was a success
		/// </summary>
		public bool Result { get; set; }
	}
}
