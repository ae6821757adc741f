using System.IO;
using Newtonsoft.Json;

namespace Brinefen.Core.Common.Platform
{
	/// <summary>
	/// provides access to the system's file system
	/// </summary>
	public class FileSystem
	{
		/// <summary>
		/// Creates any missing parent directories as well, and does nothing if the directory
		/// already exists.
		/// </summary>
		public void CreateDirectory(string directoryPath) {
			Directory.CreateDirectory(directoryPath);
		}
	}
}
