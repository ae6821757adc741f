/*
 * Message that carries two integers, MouseX and MouseY, for a click.
 */
namespace EvroBex.Contracts.Desktop.Messages
{
	public class DashboardClicked
	{
		public int MouseX { get; set; }

		public int MouseY { get; set; }
	}
}
