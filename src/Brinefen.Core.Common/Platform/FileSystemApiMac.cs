/*
 * Changes the mode and owner of macOS paths by running chmod and chown through the process API,
 * then logs whatever the command printed.
 */
using System.Threading.Tasks;
using Serilog;

namespace Brinefen.Core.Common.Platform
{
	public class FileSystemApiMac : FileSystem, IMacFileSystemApi, IFileSystemApi
	{
		private readonly ILogger _logger;
		private readonly IProcessApi _processApi;

		public FileSystemApiMac(ILogger logger, IProcessApi processApi)
		{
			_logger = logger;
			_processApi = processApi;
		}

		public async Task SetPathAccessRightsAsync(string path, string mode, bool recursive = false)
		{
			// Optional -R switch; it carries its own trailing space so that the assembled command
			// stays well formed without it.
			string prms = recursive ? "-R " : "";

			string cmd = $"chmod {prms}{QuoteForShell(mode)} {QuoteForShell(path)}";

			string output = await _processApi.CreateProcessAndGetOutputAsync(cmd);

			_logger.Information("Output for {cmd}: {output}", cmd, output);
		}

		public async Task SetPathOwnerAsync(string path, string owner, bool recursive = false)
		{
			string prms = recursive ? "-R " : "";

			string cmd = $"chown {prms}{QuoteForShell(owner)} {QuoteForShell(path)}";

			string output = await _processApi.CreateProcessAndGetOutputAsync(cmd);

			_logger.Information("Output for {cmd}: {output}", cmd, output);
		}

		/// <summary>
		/// Wraps the value in single quotes and turns each inner quote into '\'' so the shell sees
		/// one literal word. For example, it's becomes 'it'\''s', and null becomes ''.
		/// </summary>
		private static string QuoteForShell(string value)
		{
			return "'" + (value ?? "").Replace("'", "'\\''") + "'";
		}
	}
}
