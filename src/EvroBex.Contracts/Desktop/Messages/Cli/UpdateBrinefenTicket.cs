namespace EvroBex.Contracts.Desktop.Messages.Cli
{
	/// <summary>
	/// TicketIdOrNumber must hold the id. Only one custom field name/value pair can be set per
	/// message.
	/// </summary>
	public class UpdateBrinefenTicket
	{
		/// <summary>
		/// Id of the ticket, number will fail
		/// </summary>
		public string TicketIdOrNumber { get; set; }

		/// <summary>
		/// Status of the ticket
		/// <see cref="Models.ApiContracts.TicketStatus"/>
		/// </summary>
		public string Status { get; set; }

		/// <summary>
		/// Name of the custom field
		/// </summary>
		public string CustomFieldName { get; set; }

		/// <summary>
		/// Value of the custom field
		/// </summary>
		public string CustomFieldValue { get; set; }
	}
}
