/*
 * Derives the running product's name from the entry assembly's file name and caches it, together
 * with a main name that drops a trailing "Live". Both values are computed lazily on first read;
 * the internal constructor taking a name presets Name so no assembly lookup happens, and the
 * internal Instance setter lets the shared instance be replaced.
 */
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ZenveVia.Common.Tools
{
	public class ProductNameProvider
	{
		private string name;
		private string mainName;

		public string Name => name ?? (name = GetName());
		public string MainName => mainName ?? (mainName = GetMainName());
		/// <summary>
		/// True only for an exact, case-sensitive match of the main name.
		/// </summary>
		public bool IsJalmetec => MainName == "Jalmetec";
		public bool IsBrinefen => MainName == "Brinefen";
		public static ProductNameProvider Instance { get; internal set; } = new ProductNameProvider();

		private string GetName()
		{
			var entryAssembly = Assembly.GetEntryAssembly();
			if (entryAssembly == null)
				throw new InvalidOperationException("Couldn't determine entry point assembly");

			var path = entryAssembly.Location;

			var filename = Path.GetFileName(path);
			// Keeps the text before the first dot: "AppLive.Service.exe" gives "AppLive".
			string product = filename.Split('.').FirstOrDefault();
			Log.Debug($"ProductName: {product}, filename: {filename}, location: {path}");
			return product;
		}

		/// <summary>
		/// "AppLive" becomes "App"; a name without the suffix is returned unchanged.
		/// </summary>
		private string GetMainName()
		{
			if (!Name.EndsWith("Live"))
			{
				return Name;
			}

			return Name.Substring(0, Name.Length - 4);
		}

		internal ProductNameProvider(string name)
		{
			this.name = name;
		}

		internal ProductNameProvider()
		{ }
	}
}
