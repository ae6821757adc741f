using System;
using System.IO;

namespace Brinefen.Pal.Windows.IO
{
    /// <summary>
    /// Implementation of <see cref="IFileInfo"/> which exposes all the members of a
    /// <see cref="FileInfo"/> object via the <see cref="IFileInfo"/> interface.
    /// </summary>
    [Serializable]
    internal class FileInfoWrap : FileSystemInfoWrap, IFileInfo
    {
        /// <summary>
        /// Wrapped <see cref="FileInfo"/> object.
        /// </summary>
        public FileInfo FileInfo
        {
            // The cast always succeeds because the constructors only pass a FileInfo.
            get { return (FileInfo)FileSystemInfo; }
        }

        /// <summary>
        /// Constructs a new instance of <see cref="FileInfoWrap"/>.
        /// </summary>
        /// <param name="path">File path.</param>
        public FileInfoWrap(string path) : this(new FileInfo(path))
        {
            
        }

        /// <summary>
        /// Constructs a new instance of <see cref="FileInfoWrap"/>.
        /// </summary>
        public FileInfoWrap(FileInfo info) : base(info)
        {
        }

        /// <summary>
        /// Null only when the path has no parent directory.
        /// </summary>
        public IDirectoryInfo Directory => FileInfo.Directory == null
            ? null
            : new DirectoryInfoWrap(FileInfo.Directory);

        public string DirectoryName => FileInfo.DirectoryName;

        public bool IsReadOnly => FileInfo.IsReadOnly;

        /// <summary>
        /// Throws when the file does not exist.
        /// </summary>
        public long Length => FileInfo.Length;
    }
}
