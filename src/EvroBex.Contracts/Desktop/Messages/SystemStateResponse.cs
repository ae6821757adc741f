/*
 * Response message that wraps one SystemState in its State property.
 */
using EvroBex.Contracts.Desktop.Models;

namespace EvroBex.Contracts.Desktop.Messages
{
	public class SystemStateResponse
	{
		public SystemState State { get; set; }
	}
}
