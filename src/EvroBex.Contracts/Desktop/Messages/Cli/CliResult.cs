namespace EvroBex.Contracts.Desktop.Messages.Cli
{
	/// <summary>
	/// Result without a payload. Success is fixed in the constructor and cannot change.
	/// </summary>
	public class CliResult
	{
		/// <summary>
		/// Whether the action is successfull or not.
		/// </summary>
		public bool Success { get; }

		/// <summary>
		/// Creates an instance of <see cref="CliResult"/>
		/// </summary>
		public CliResult(bool success)
		{
			Success = success;
		}
	}

	/// <summary>
	/// Same as CliResult, but it also carries a Payload. Both values are fixed at construction.
	/// </summary>
	public class CliResult<T>
	{
		/// <summary>
		/// Whether the action is successfull or not.
		/// </summary>
		public bool Success { get; }

		/// <summary>
		/// Payload.
		/// </summary>
		public T Payload { get; }

		/// <summary>
		/// Creates an instance of <see cref="CliResult"/>
		/// </summary>
		public CliResult(bool success, T payload)
		{
			Success = success;
			Payload = payload;
		}
	}
}
