using System.Threading.Tasks;
using EvroBex.Core.Tools;

namespace Brinefen.Core.Common.Platform
{
	/// <summary>
	/// The users of this Mac (dscl, uid over 500) as IProcessTools lists them
	/// </summary>
	public class SystemApiMac : ISystemApi
	{
		private readonly IProcessTools _processTools;

		public SystemApiMac(IProcessTools processTools)
		{
			_processTools = processTools;
		}

		public Task<UserInfo[]> GetUsersAsync()
		{
			return Task.Run(() => _processTools.GetUsers());
		}

		public Task<string> GetUserHomeDirectoryAsync(string user)
		{
			return Task.FromResult(Path.Combine("/Users", user));
		}
	}
}
