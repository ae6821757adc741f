/*
 * Exposes file-system operations behind IFilesService, mostly by forwarding to FileUtils, File,
 * Directory and wrapper types. Many members come in pairs: a throwing form and a Try form whose
 * exceptions become a failed CSharpFunctionalExtensions Result. Several members without the Try
 * prefix also return Results, through ResultExt. JSON is written through MakeJson with the shared
 * serializer settings, but read back with Newtonsoft defaults. Members that return a Stream hand
 * an open FileStream to the caller, who must dispose it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Text;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using Jalmetec.Sdk;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ZenveVia.Common.Tools;
using ZenveVia.Common.Tools.Extensions;
using Brinefen.Pal.Windows.IO;

namespace Jalmetec.Tools
{
	public class FilesService : IFilesService
	{
		private static readonly Encoding DefaultEncoding = new UTF8Encoding(false, true);

		/// <summary>
		/// Only MakeJson uses these settings, so they shape written JSON only. Names become
		/// camelCase, and nulls and type defaults are dropped: an int holding 0 or a bool holding
		/// false is left out of the file. Newtonsoft's default reading matches names
		/// case-insensitively and leaves omitted members at their defaults, so such files read back
		/// to the same values.
		/// </summary>
		private static readonly JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings
		{
			ContractResolver = new CamelCasePropertyNamesContractResolver(),
			NullValueHandling = NullValueHandling.Ignore,
			DefaultValueHandling = DefaultValueHandling.Ignore
		};

		/// <summary>
		/// Directory.GetFiles matches the pattern in the top directory only. A missing directory
		/// throws there and becomes a failed Result. The out value of each per-file deletion is
		/// discarded.
		/// </summary>
		public Result DeleteFilesByPattern(string directory, string pattern)
		{
			return ResultExt.TryAction(() =>
			{
				foreach (string path in Directory.GetFiles(directory, pattern))
					FileUtils.DeleteFileIfExistSafe(path, out _);
			});
		}

		/// <summary>
		///     Deletes a target file.
		/// </summary>
		/// <param name="filePath">Target file path.</param>
		public Result DeleteFile(string filePath)
		{
			return ResultExt.TryAction(() =>
			{
				FileUtils.DeleteFileIfExist(filePath);
			});
		}

		/// <summary>
		///     Move the source file to the destination file.
		/// </summary>
		/// <param name="sourceFile">Source file path.</param>
		/// <param name="destinationFile">Destination file path.</param>
		public Result MoveFile(string sourceFile, string destinationFile)
		{
			return ResultExt.TryAction(() =>
			{
				FileUtils.MoveFile(sourceFile, destinationFile);
			});
		}

		public Result CopyFile(string sourceFile, string destinationFile, bool overwrite = false)
		{
			return ResultExt.TryAction(() =>
			{
				FileUtils.CopyFile(sourceFile, destinationFile, overwrite);
			});
		}

		public Result CreateDirectory(string directory)
		{
			return ResultExt.TryAction(() =>
			{
				FileUtils.CreateDirectoryIfNotExist(directory);
			});
		}

		public Result<string> ReadAllText(string path)
		{
			return ResultExt.Try(() => FileUtils.ReadAllText(path));
		}

		public Result<string> ReadAllText(string path, FileShare fileShare)
		{
			return ResultExt.Try(() => FileUtils.ReadAllText(path, fileShare));
		}

		public Task<Result<string>> ReadAllTextAsync(string path)
		{
			return ResultExt.TryAsync(() => FileUtils.ReadAllTextAsync(path));
		}

		public Task<Result<string>> ReadAllTextAsync(string path, FileShare fileShare)
		{
			return ResultExt.TryAsync(() => FileUtils.ReadAllTextAsync(path, fileShare));
		}

		public byte[] ReadAllBytes(string path)
		{
			return File.ReadAllBytes(path);
		}

		public Result<byte[]> TryReadAllBytes(string path)
		{
			return ResultExt.Try(() => File.ReadAllBytes(path));
		}

		public Result<IReadOnlyCollection<string>> TryReadAllLines(string path)
		{
			return Result.Try<IReadOnlyCollection<string>>(() => File.ReadAllLines(path));
		}

		/// <summary>
		/// A failed read is rethrown as a plain Exception carrying only the error text, so the
		/// original exception type is lost. Deserialization errors also throw. TryReadJson turns
		/// both into a failed Result.
		/// </summary>
		public T ReadJson<T>(string path)
		{
			Result<string> readAllTextResult = ReadAllText(path);
			if (readAllTextResult.IsFailure)
				throw new Exception(readAllTextResult.Error);
			return JsonConvert.DeserializeObject<T>(readAllTextResult.Value);
		}

		public async Task<T> ReadJsonAsync<T>(string path)
		{
			Result<string> readAllTextResult = await ReadAllTextAsync(path);
			if (readAllTextResult.IsFailure)
				throw new Exception(readAllTextResult.Error);
			return JsonConvert.DeserializeObject<T>(readAllTextResult.Value);
		}

		public Result<T> TryReadJson<T>(string path)
		{
			return Result.Try(() => ReadJson<T>(path));
		}

		public Task<Result<T>> TryReadJsonAsync<T>(string path)
		{
			// This resolves to the Task-returning Result.Try overload, which awaits the delegate,
			// so asynchronous read and deserialization exceptions end up in the Result.
			return Result.Try(() => ReadJsonAsync<T>(path));
		}

		/// <summary>
		/// A null encoding selects Encoding.Default, whose code page depends on the runtime and
		/// system settings.
		/// </summary>
		public Result WriteAllText(string path, string content, Encoding encoding = null)
		{
			return ResultExt.TryAction(() =>
			{
				FileUtils.WriteAllText(path, content, encoding ?? Encoding.Default);
			});
		}

		public Task<Result> WriteAllTextAsync(string path, string content, Encoding encoding = null)
		{
			return ResultExt.TryAsync(() =>
			{
				return FileUtils.WriteAllTextAsync(path, content, encoding ?? Encoding.Default);
			});
		}

		public Result WriteAllBytes(string path, byte[] content)
		{
			return ResultExt.TryAction(() =>
			{
				FileUtils.WriteAllBytes(path, content);
			});
		}

		public Task<Result> WriteAllBytesAsync(string path, byte[] content)
		{
			return ResultExt.TryAsync(() => FileUtils.WriteAllBytesAsync(path, content));
		}

		public Result WriteAllLines(string path, IEnumerable<string> content, Encoding encoding = null)
		{
			return ResultExt.TryAction(() =>
			{
				FileUtils.WriteAllLines(path, content, encoding ?? Encoding.Default);
			});
		}

		public Task<Result> WriteAllLinesAsync(string path, IEnumerable<string> content, Encoding encoding = null)
		{
			return ResultExt.TryAsync(() => FileUtils.WriteAllLinesAsync(path, content, encoding ?? Encoding.Default));
		}

		/// <summary>
		/// MakeJson runs outside any Result wrapping, so an object Newtonsoft cannot serialize
		/// throws from here. WriteJsonAsync likewise throws before any task is returned.
		/// </summary>
		public Result WriteJson<T>(string path, T obj, Encoding encoding = null)
		{
			string json = MakeJson(obj);
			return WriteAllText(path, json, encoding);
		}

		public Task<Result> WriteJsonAsync<T>(string path, T obj, Encoding encoding = null)
		{
			string json = MakeJson(obj);
			return WriteAllTextAsync(path, json, encoding);
		}

		public Result TryWriteJson<T>(string path, T obj, Encoding encoding = null)
		{
			// Result.Try yields a Result wrapping WriteJson's Result. Bind(r => r) flattens it, so
			// serialization exceptions and write failures both arrive as one failed Result.
			return Result.Try(() => WriteJson(path, obj, encoding)).Bind(r => r);
		}

		public Task<Result> TryWriteJsonAsync<T>(string path, T obj, Encoding encoding = null)
		{
			return ResultExt.TryAsync(() => WriteJsonAsync(path, obj, encoding));
		}

		public Result DeleteDirectory(string path)
		{
			return ResultExt.TryAction(() =>
			{
				FileUtils.DeleteDirectoryIfExist(path);
			});
		}

		/// <summary>
		/// File.Exists returns false rather than throwing for invalid paths or denied access, so
		/// false does not prove absence.
		/// </summary>
		public Result<bool> FileExists(string path)
		{
			return ResultExt.Try(() => File.Exists(path));
		}

		/// <summary>
		/// A missing directory counts as empty, and Any stops at the first entry rather than
		/// listing everything. Exceptions go to the handler built by ResultExt.LogWarning.
		/// </summary>
		public Result<bool> DirectoryEmpty(string path)
		{
			return Result.Try(() => !Directory.Exists(path) || !Directory.EnumerateFileSystemEntries(path).Any(), ResultExt.LogWarning("DirectoryEmpty"));
		}

		public Result<bool> DirectoryExists(string path)
		{
			return Result.Try(() => Directory.Exists(path), ResultExt.LogWarning("DirectoryExists"));
		}

		/// <summary>
		/// For a missing file, File.GetLastWriteTimeUtc returns a fixed earliest file-time value
		/// instead of throwing, so success does not prove existence.
		/// </summary>
		public Result<DateTime> GetLastWriteTimeUtc(string path)
		{
			return Result.Try(() => File.GetLastWriteTimeUtc(path));
		}

		public IEnumerable<Result<string>> EnumerateFiles(string path, bool recursive = false)
		{
			return EnumerateFileSystemInfos(path, null, recursive)
				.WhereValue(t => t is IFileInfo)
				.Map(t => t.FullName);
		}

		/// <summary>
		/// searchDirectory is passed on as the search pattern, not as a directory.
		/// </summary>
		public IEnumerable<Result<string>> EnumerateDirectories(string path, string searchDirectory = null, bool recursive = false)
		{
			return EnumerateFileSystemInfos(path, searchDirectory, recursive)
				.WhereValue(t => t is IDirectoryInfo)
				.Map(t => t.FullName);
		}
		public IEnumerable<Result<IFileInfo>> EnumerateFileInfos(string path, bool recursive = false)
		{
			return EnumerateFileSystemInfos(path, null, recursive).OfType<IFileSystemInfo, IFileInfo>();
		}

		public IEnumerable<Result<IFileSystemInfo>> EnumerateFileSystemInfos(string path, string searchPattern = null, bool recursive = false)
		{
			DirectoryInfoWrap searchDirectoryInfo = new DirectoryInfoWrap(path);
			return searchDirectoryInfo.TryEnumerateFileSystemInfos(searchPattern, recursive);
		}

		public Stream CreateFile(string path)
		{
			return CreateFile(path, true);
		}

		public Stream CreateFile(string path, bool overwrite)
		{
			// With overwrite, FileMode.Create truncates an existing file. Otherwise CreateNew
			// throws IOException if the file exists. FileShare.None locks the file until the
			// stream is disposed.
			FileMode fileMode = overwrite ? FileMode.Create : FileMode.CreateNew;
			return new FileStream(path, fileMode, FileAccess.ReadWrite, FileShare.None);
		}

		public Stream OpenRead(string path)
		{
			return File.OpenRead(path);
		}

		public Stream OpenWrite(string path)
		{
			return OpenWrite(path, false);
		}

		public Stream OpenWrite(string path, bool createIfMissing)
		{
			// Without createIfMissing, FileMode.Open throws FileNotFoundException for a missing
			// file. Neither mode truncates, so writing fewer bytes than the file holds leaves the
			// old tail in place.
			FileMode fileMode = createIfMissing ? FileMode.OpenOrCreate : FileMode.Open;
			return new FileStream(path, fileMode, FileAccess.Write, FileShare.None);
		}

		public Stream CreateFileStream(string path, FileMode fileMode, FileAccess fileAccess, FileShare fileShare)
		{
			return new FileStream(path, fileMode, fileAccess, fileShare);
		}

		public Result<Stream> TryOpenRead(string path)
		{
			return Result.Try<Stream>(() => File.OpenRead(path));
		}

		public Result<Stream> TryOpenWrite(string path)
		{
			// File.OpenWrite uses OpenOrCreate, so unlike OpenWrite(path), which uses
			// FileMode.Open, this creates a missing file instead of failing.
			return Result.Try<Stream>(() => File.OpenWrite(path));
		}

		public Result<Stream> TryCreateFile(string path)
		{
			return Result.Try<Stream>(() => File.Create(path));
		}

		public Result<Stream> TryCreateFileStream(string path, FileMode fileMode, FileAccess fileAccess, FileShare fileShare)
		{
			return Result.Try(() => CreateFileStream(path, fileMode, fileAccess, fileShare));
		}

		public Result MoveDirectory(string sourceDirectory, string targetDirectory)
		{
			return Result.Try(() => FileUtils.MoveDirectory(sourceDirectory, targetDirectory));
		}

		public IFileInfo GetFileInfo(string path)
		{
			return new FileInfoWrap(path);
		}

		public Result<IFileInfo> TryGetFileInfo(string path)
		{
			return Result.Try(() => GetFileInfo(path));
		}

		public string GetProductVersionInfo(string path)
		{
			// GetVersionInfo throws FileNotFoundException for a missing file. ProductVersion is
			// null when the file has no version resource.
			return System.Diagnostics.FileVersionInfo.GetVersionInfo(path).ProductVersion;
		}

		public Result<string> TryGetProductVersionInfo(string path)
		{
			return Result.Try(() => GetProductVersionInfo(path));
		}

		public string GetFullPath(string path)
		{
			return Path.GetFullPath(path);
		}

		public Result<string> TryGetFullPath(string path)
		{
			return Result.Try(() => GetFullPath(path));
		}

		private static string MakeJson<T>(T obj)
		{
			return JsonConvert.SerializeObject(obj, Formatting.Indented, JsonSerializerSettings);
		}

		public Result<bool> TryGetIsSymbolicLink(string path)
		{
			return Result.Try(() => FileUtils.IsSymbolicLink(path));
		}

		public Result<DirectorySecurity> TryGetDirectoryAcl(string path)
		{
			return Result.Try(() => FileUtils.GetDirectoryAcl(path));
		}

		public Result TrySetDirectoryAcl(string path, DirectorySecurity acl)
		{
			return Result.Try(() => FileUtils.SetDirectoryAcl(path, acl));
		}

		public Result<FileSecurity> TryGetFileAcl(string path)
		{
			return Result.Try(() => FileUtils.GetFileAcl(path));
		}

		public Result TrySetFileAcl(string path, FileSecurity acl)
		{
			return Result.Try(() => FileUtils.SetFileAcl(path, acl));
		}
	}
}
