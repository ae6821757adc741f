namespace EvroBex.Contracts.Desktop.Messages
{
	/// <summary>
	/// Notification, that is shown in a popup window with OK button.
	/// </summary>
	public class PopupUiMessage
	{
		/// <summary>
		/// Notification message.
		/// </summary>
		public string Message { get; set; }

		/// <summary>
		/// Notification title.
		/// </summary>
		public string Title { get; set; }
	}
}
