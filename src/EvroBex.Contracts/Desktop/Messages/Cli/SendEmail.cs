namespace EvroBex.Contracts.Desktop.Messages.Cli
{
	/// <summary>
	/// To holds the recipient address. No format check happens here.
	/// </summary>
	public class SendEmail
	{
		/// <summary>
		/// The emailto be sent to
		/// </summary>
		public string To { get; set; }

		/// <summary>
		/// The subject of the email
		/// </summary>
		public string Subject { get; set; }

		/// <summary>
		/// The body of the email message
		/// </summary>
		public string Body { get; set; }
	}
}
