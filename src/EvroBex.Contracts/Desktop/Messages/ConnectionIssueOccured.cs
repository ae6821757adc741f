/*
 * Message that wraps a single ConnectionIssueOccuredResult value in Result.
 */
namespace EvroBex.Contracts.Desktop.Messages
{
	public class ConnectionIssueOccured
	{
		public ConnectionIssueOccuredResult Result { get; set; }
	}
}
