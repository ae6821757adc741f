namespace EvroBex.Contracts.Desktop.Messages.Cli
{
	/// <summary>
	/// DurationMinutes defaults to 0 and ChargeTime to false when unset. StartTime is kept as a
	/// string, so an unparsable value falls back to the current UTC time rather than rejecting the
	/// entry.
	/// </summary>
	public class CreateBrinefenTicketTimerEntry
	{
		/// <summary>
		/// Id or number of the ticket for which we want to set timer entry.
		/// </summary>
		public string TicketIdOrNumber { get; set; }

		/// <summary>
		/// String representing ticket start time.
		/// If <see cref="StartTime"/> is omitted or can't be converted to the <see cref="System.DateTime"/> then <see cref="System.DateTime.UtcNow"/> will be used as a start time.
		/// <para>
		/// Example of date format: 2021-08-11 12:40:30 (upto seconds)
		/// </para>
		/// </summary>
		public string StartTime { get; set; }

		/// <summary>
		/// Duration of timer session in Minutes
		/// </summary>
		public int DurationMinutes { get; set; }

		/// <summary>
		/// Comment or note regarding the timer session
		/// </summary>
		public string Notes { get; set; }

		/// <summary>
		/// Id or email of the user that should be associated with session
		/// </summary>
		public string UserIdOrEmail { get; set; }

		/// <summary>
		/// Mark time as billable. Leave off or set to false for non-billabe time
		/// </summary>
		public bool ChargeTime { get; set; }
	}
}
