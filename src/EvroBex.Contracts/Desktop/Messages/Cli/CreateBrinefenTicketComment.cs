namespace EvroBex.Contracts.Desktop.Messages.Cli
{
	/// <summary>
	/// Hidden and DoNotEmail default to false. An unset message therefore gives a public comment
	/// that still triggers a notification email.
	/// </summary>
	public class CreateBrinefenTicketComment
	{
		/// <summary>
		/// Id or number of the ticket to add comment to.
		/// </summary>
		public string TicketIdOrNumber { get; set; }

		/// <summary>
		/// Subject of the comment.
		/// </summary>
		public string Subject { get; set; }

		/// <summary>
		/// Body of the comment.
		/// </summary>
		public string Body { get; set; }

		/// <summary>
		/// Hidden comments are hidden from the ticket owner/submitter, leave off or set to false for a
		/// public comment. To comment publically as the submitter, simply make a request as the
		/// submitter your customer.
		/// </summary>
		public bool Hidden { get; set; }

		/// <summary>
		/// Whether the server must not send a notification email after adding the comment. Useful for public comments.
		/// </summary>
		public bool DoNotEmail { get; set; }
	}
}
