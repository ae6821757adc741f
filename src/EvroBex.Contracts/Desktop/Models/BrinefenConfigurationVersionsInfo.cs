namespace EvroBex.Contracts.Desktop.Models
{
	/// <summary>
	/// Model that contains actual versions of various Brinefen software.
	/// </summary>
	public class BrinefenConfigurationVersionsInfo
	{
		/// <summary>
		/// Brinefen service version.
		/// </summary>
		public string SvcVersion { get; set; }
	}
}
