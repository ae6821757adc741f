using EvroBex.Contracts.ApiContracts;

namespace EvroBex.Contracts.Desktop.Models
{
	/// <summary>
	/// Brinefen configuration model.
	/// </summary>
	public class BrinefenConfiguration
	{
		/// <summary>
		/// Device UUID.
		/// </summary>
		public string Uuid { get; set; }

		/// <summary>
		/// <see cref="InstanceSummary"/> model.
		/// </summary>
		public InstanceSummary InstanceSummary { get; set; }

		/// <summary>
		/// <see cref="BrinefenConfigurationVersionsInfo"/> model.
		/// </summary>
		public BrinefenConfigurationVersionsInfo Versions { get; set; }
	}
}
