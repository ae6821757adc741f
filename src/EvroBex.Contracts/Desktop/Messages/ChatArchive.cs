/*
 * Holds an array of chat messages read from a JSON "messages" property.
 */
using Newtonsoft.Json;
using EvroBex.Contracts.Models.Chat;

namespace EvroBex.Contracts.Desktop.Messages
{
	public class ChatArchive
	{
		[JsonProperty("messages")]
		public ChatMessage[] Messages { get; set; }
	}
}
