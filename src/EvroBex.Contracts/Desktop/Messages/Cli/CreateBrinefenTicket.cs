// ReSharper disable once CheckNamespace
namespace EvroBex.Contracts.Desktop.Messages.Cli
{
	/// <summary>
	/// Status and IssueType are plain strings, so a misspelled value is not caught here.
	/// </summary>
	public class CreateBrinefenTicket
	{
		/// <summary>
		/// Subject of the ticket
		/// </summary>
		public string Subject { get; set; }

		/// <summary>
		/// Issue type of the ticket
		/// <see cref="Models.ApiContracts.IssueType"/>
		/// </summary>
		public string IssueType { get; set; }

		/// <summary>
		/// Ticket status
		/// <see cref="Models.ApiContracts.TicketStatus"/>
		/// </summary>
		public string Status { get; set; }
	}
}
