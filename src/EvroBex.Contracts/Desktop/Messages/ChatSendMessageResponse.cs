using EvroBex.Contracts.Models.Chat;

namespace EvroBex.Contracts.Desktop.Messages
{
	/// <summary>
	/// The UI uses LocalId to replace its placeholder with Message. Check IsSuccess before trusting
	/// Message.
	/// </summary>
	public class ChatSendMessageResponse
	{
		/// <summary>
		/// Returned by the server message.
		/// </summary>
		public ChatMessage Message { get; set; }

		/// <summary>
		/// Id used by UI to find local message and replace it to the returned one
		/// <see cref="Message"/>
		/// </summary>
		public string LocalId { get; set; }

		/// <summary>
		/// Returned by the server status.
		/// Can be false in rare occasions when UI received invalid data
		/// or when server status is not successfull.
		/// </summary>
		public bool IsSuccess { get; set; }
	}
}
