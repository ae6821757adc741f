namespace EvroBex.Contracts.Desktop.Messages
{
	/// <summary>
	/// Request to send chat text. Only the raw text is carried.
	/// </summary>
	public class ChatSendMessageRequest
	{
		/// <summary>
		/// Message text.
		/// </summary>
		public string Message { get; set; }
	}
}
