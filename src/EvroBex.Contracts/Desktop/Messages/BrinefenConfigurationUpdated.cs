using EvroBex.Contracts.Desktop.Models;

namespace EvroBex.Contracts.Desktop.Messages
{
	/// <summary>
	/// A message for logging sync configuration updates.
	/// </summary>
	public class BrinefenConfigurationUpdated
	{
		/// <summary>
		/// Synco configuration model <see cref="BrinefenConfiguration"/>
		/// </summary>
		public BrinefenConfiguration Configuration { get; set; }
	}
}
