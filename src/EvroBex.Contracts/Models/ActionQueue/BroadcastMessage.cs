/*
 * JSON object with "message" and "title" string fields.
 */
using Newtonsoft.Json;
using System;

namespace EvroBex.Contracts.Models.ActionQueue
{
	public class BroadcastMessage
	{
		[JsonProperty("message")]
		public String Message { get; set; }

		[JsonProperty("title")]
		public String Title { get; set; }
	}
}
