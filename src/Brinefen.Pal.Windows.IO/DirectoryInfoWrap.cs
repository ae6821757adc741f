/*
 * Adapts a DirectoryInfo to the directory interface and re-wraps every FileInfo, DirectoryInfo or
 * FileSystemInfo it returns, so callers only see wrapper interfaces. Each call is delegated to the
 * wrapped object held by the base class. The extension class supplies the Map overloads that do
 * the re-wrapping: array results are converted eagerly into new arrays, while Enumerate results
 * are wrapped lazily as they are iterated.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace Brinefen.Pal.Windows.IO
{
    /// <summary>
    /// Implementation of <see cref="IDirectoryInfo"/> which exposes all the members of
    /// a <see cref="DirectoryInfo"/> object via the <see cref="IDirectoryInfo"/> interface.
    /// </summary>
    [Serializable]
    internal class DirectoryInfoWrap : FileSystemInfoWrap, IDirectoryInfo
    {
        /// <summary>
        /// Wrapped <see cref="DirectoryInfo"/> object.
        /// </summary>
        public DirectoryInfo DirectoryInfo => (DirectoryInfo) FileSystemInfo;

        /// <summary>Initializes a new instance of the <see cref="DirectoryInfoWrap"/> class
        /// to wrap a DirectoryInfo object.</summary>
        public DirectoryInfoWrap(string path)
            : this(new DirectoryInfo(path))
        {
        }

        /// <summary>Initializes a new instance of the <see cref="DirectoryInfoWrap"/> class
        /// to wrap a DirectoryInfo object.</summary>
		public DirectoryInfoWrap(DirectoryInfo info) : base(info)
        {
        }

        /// <summary>
        /// Returns null at a root directory rather than wrapping null. Otherwise it builds a new
        /// wrapper on every read, so two reads never give the same object.
        /// </summary>
        public IDirectoryInfo Parent
        {
            get => DirectoryInfo.Parent == null
                ? null
                : new DirectoryInfoWrap(DirectoryInfo.Parent);
        }

        public IDirectoryInfo Root
        {
            // Always returns a fresh wrapper, even when this directory is itself the root.
            get => new DirectoryInfoWrap(DirectoryInfo.Root);
        }

        public void Create() => DirectoryInfo.Create();

        public IDirectoryInfo CreateSubdirectory(string path) => new DirectoryInfoWrap(DirectoryInfo.CreateSubdirectory(path));

        public void MoveTo(string destDirName) => DirectoryInfo.MoveTo(destDirName);

        public void Delete(bool recursive) => DirectoryInfo.Delete(recursive);
        
        /// <summary>
        /// The array overloads bind to the array Map below, which is more specific than the
        /// IEnumerable one, so results are fully wrapped before they are returned.
        /// </summary>
        public IFileInfo[] GetFiles() => DirectoryInfo.GetFiles().Map();

        public IFileInfo[] GetFiles(string searchPattern) => DirectoryInfo.GetFiles(searchPattern).Map();

        public IFileInfo[] GetFiles(string searchPattern, SearchOption searchOption) => DirectoryInfo.GetFiles(searchPattern, searchOption).Map();

        public IDirectoryInfo[] GetDirectories() => DirectoryInfo.GetDirectories().Map();

        public IDirectoryInfo[] GetDirectories(string searchPattern) => DirectoryInfo.GetDirectories(searchPattern).Map();

        public IDirectoryInfo[] GetDirectories(string searchPattern, SearchOption searchOption) => DirectoryInfo.GetDirectories(searchPattern, searchOption).Map();

        /// <summary>
        /// FileSystemMapper sorts entries by runtime type, so a subdirectory comes back as a
        /// directory wrapper that a caller can cast.
        /// </summary>
        public IFileSystemInfo[] GetFileSystemInfos() => DirectoryInfo.GetFileSystemInfos().Map();

        public IFileSystemInfo[] GetFileSystemInfos(string searchPattern) => DirectoryInfo.GetFileSystemInfos(searchPattern).Map();

        public IFileSystemInfo[] GetFileSystemInfos(string searchPattern, SearchOption searchOption) => DirectoryInfo.GetFileSystemInfos(searchPattern, searchOption).Map();
        
        /// <summary>
        /// Select is deferred, so the folder is read and each item wrapped only while the caller
        /// iterates. Iterating twice repeats the query and makes new wrappers.
        /// </summary>
        public IEnumerable<IFileInfo> EnumerateFiles() => DirectoryInfo.EnumerateFiles().Map();

        public IEnumerable<IFileInfo> EnumerateFiles(string searchPattern) => DirectoryInfo.EnumerateFiles(searchPattern).Map();
        
        public IEnumerable<IFileInfo> EnumerateFiles(string searchPattern, SearchOption searchOption) => DirectoryInfo.EnumerateFiles(searchPattern, searchOption).Map();
        
        public IEnumerable<IDirectoryInfo> EnumerateDirectories() => DirectoryInfo.EnumerateDirectories().Map();
        
        public IEnumerable<IDirectoryInfo> EnumerateDirectories(string searchPattern) => DirectoryInfo.EnumerateDirectories(searchPattern).Map();
        
        public IEnumerable<IDirectoryInfo> EnumerateDirectories(string searchPattern, SearchOption searchOption) => DirectoryInfo.EnumerateDirectories(searchPattern, searchOption).Map();
        
        public IEnumerable<IFileSystemInfo> EnumerateFileSystemInfos() => DirectoryInfo.EnumerateFileSystemInfos().Map();
        
        public IEnumerable<IFileSystemInfo> EnumerateFileSystemInfos(string searchPattern) => DirectoryInfo.EnumerateFileSystemInfos(searchPattern).Map();
        
        public IEnumerable<IFileSystemInfo> EnumerateFileSystemInfos(string searchPattern, SearchOption searchOption) => DirectoryInfo.EnumerateFileSystemInfos(searchPattern, searchOption).Map();
    }

    /// <summary>
    /// Directory Info Wrapper Extensions.
    /// </summary>
    internal static class DirectoryInfoWrapImplementationExtensions
    {
        /// <summary>
        /// The mappers are cached as static delegates, so no delegate is allocated per Map call.
        /// </summary>
        private static readonly Func<FileInfo, IFileInfo> FileMapper = value => new FileInfoWrap(value);
        private static readonly Func<DirectoryInfo, IDirectoryInfo> DirectoryMapper = value => new DirectoryInfoWrap(value);
        /// <summary>
        /// DirectoryInfo is tested first, then FileInfo. Any other FileSystemInfo subtype gets the
        /// plain base wrapper, which exposes only the shared members.
        /// </summary>
        private static readonly Func<FileSystemInfo, IFileSystemInfo> FileSystemMapper = value =>
            value switch
            {
                DirectoryInfo info => new DirectoryInfoWrap(info),
                FileInfo info => new FileInfoWrap(info),
                _ => new FileSystemInfoWrap(value)
            };
        
        /// <summary>
        /// These lazy overloads serve the Enumerate methods.
        /// </summary>
        internal static IEnumerable<IFileInfo> Map(this IEnumerable<FileInfo> source) => source.Select(FileMapper);
        internal static IEnumerable<IDirectoryInfo> Map(this IEnumerable<DirectoryInfo> source) => source.Select(DirectoryMapper);
        internal static IEnumerable<IFileSystemInfo> Map(this IEnumerable<FileSystemInfo> source) => source.Select(FileSystemMapper);

        /// <summary>
        /// These eager overloads each allocate one output array the same length as the input.
        /// </summary>
        internal static IFileInfo[] Map(this FileInfo[] source) => source.Map(FileMapper);
        internal static IDirectoryInfo[] Map(this DirectoryInfo[] source) => source.Map(DirectoryMapper);
        internal static IFileSystemInfo[] Map(this FileSystemInfo[] source) => source.Map(FileSystemMapper);        

        /// <summary>
        /// Fills a new array index by index, so order is kept. An empty source gives an empty
        /// array, and a null source throws when Length is read.
        /// </summary>
        internal static T2[] Map<T1, T2>(this T1[] source, Func<T1, T2> mapper)
        {
            var output = new T2[source.Length];

            for (var index = 0; index < source.Length; index++)
            {
                output[index] = mapper(source[index]);
            }

            return output;
        }
    }
}
