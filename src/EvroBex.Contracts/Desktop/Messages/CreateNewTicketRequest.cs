using EvroBex.Contracts.Models;

namespace EvroBex.Contracts.Desktop.Messages
{
	/// <summary>
	/// Used to ask server to create a Brinefen ticket.
	/// Common purpose is to allow user to contact MSP using Brinefen tickets.
	/// </summary>
	public class CreateNewTicketRequest
	{
		/// <summary>
		/// Used to set a ticket Subject.
		/// </summary>
		public string Subject { get; set; }

		/// <summary>
		/// Used to set a ticket Description/initial comment.
		/// </summary>
		public string Description { get; set; }

		/// <summary>
		/// Name of the user.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Email of the user. Will be used to send a notifications.
		/// </summary>
		public string Email { get; set; }

		/// <summary>
		/// Contact number of the user. Can be arbitraty.
		/// </summary>
		public string Number { get; set; }

		/// <summary>
		/// Image as a bitmap-array. Supposed to be attached to the initial ticket comment.
		/// </summary>
		public byte[] Image { get; set; }

		/// <summary>
		/// Tells the plugin which parameter must be required for submitting a ticket.
		/// </summary>
		public ContactFormPolicy Policy { get; set; }
	}
}
