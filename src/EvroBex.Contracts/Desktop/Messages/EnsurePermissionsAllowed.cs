namespace EvroBex.Contracts.Desktop.Messages
{
	public class EnsurePermissionsAllowed
	{
		public EnsureScreenRecordAllowedResult Result { get; set; }
	}

	public class Permissions
	{
		/// <summary>
		/// Permission to record host screen
		/// </summary>
		public bool? ScreenRecord { get; set; }

		/// <summary>
		/// Permission to read the whole disk
		/// </summary>
		public bool? FullDiskAccess { get; set; }
	}
}
