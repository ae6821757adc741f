namespace EvroBex.Contracts.Desktop.Messages.Cli
{
	/// <summary>
	/// Request to set a custom user define field
	/// </summary>
	public class SetAssetField
	{
		/// <summary>
		/// Exact name of the custom user define field
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Base64 encoded value of the custom user define field
		/// </summary>
		public string Value { get; set; }
	}
}
