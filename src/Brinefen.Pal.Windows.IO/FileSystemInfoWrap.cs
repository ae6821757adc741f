using System;
using System.IO;

namespace Brinefen.Pal.Windows.IO
{
    /// <summary>
    /// Implementation of <see cref="IFileSystemInfo"/> which exposes all the members of a
    /// <see cref="FileSystemInfo"/> object via the <see cref="IFileSystemInfo"/> interface.
    /// </summary>
	[Serializable]
    internal class FileSystemInfoWrap : IFileSystemInfo
    {
        /// <summary>Initializes a new instance of the <see cref="FileSystemInfoWrap"/> class
        /// to wrap a FileSystemInfo object.</summary>
        public FileSystemInfoWrap(FileSystemInfo info)
        {
            // Not null-checked here, unlike DriveInfoWrap; a null fails on first member access.
            FileSystemInfo = info;
        }

        /// <summary>Returns the instance of the <see cref="FileSystemInfo"/> class wrapped by the
        /// current instance of the <see cref="FileSystemInfoWrap"/> class.</summary>
        public FileSystemInfo FileSystemInfo { get; }

        /// <summary>Returns a string that represents the current FileSystemInfo object.</summary>
        public override string ToString() => FileSystemInfo.ToString();

        /// <summary>
        /// Values come from the state FileSystemInfo cached when it was created or last refreshed.
        /// </summary>
        public string FullName => FileSystemInfo.FullName;

        public string Name => FileSystemInfo.Name;

        public string Extension => FileSystemInfo.Extension;

        /// <summary>
        /// Cached like the other properties; call Refresh after creating or deleting the item to
        /// see the change.
        /// </summary>
        public bool Exists => FileSystemInfo.Exists;

        public FileAttributes Attributes
        {
            get => FileSystemInfo.Attributes;
            // Setters write through to the file system at once.
            set => FileSystemInfo.Attributes = value;
        }

        public DateTime CreationTime
        {
            get => FileSystemInfo.CreationTime;
            set => FileSystemInfo.CreationTime = value;
        }

        public DateTime CreationTimeUtc
        {
            get => FileSystemInfo.CreationTimeUtc;
            set => FileSystemInfo.CreationTimeUtc = value;
        }

        public DateTime LastAccessTime
        {
            get => FileSystemInfo.LastAccessTime;
            set => FileSystemInfo.LastAccessTime = value;
        }

        public DateTime LastAccessTimeUtc
        {
            get => FileSystemInfo.LastAccessTimeUtc;
            set => FileSystemInfo.LastAccessTimeUtc = value;
        }

        public DateTime LastWriteTime
        {
            get => FileSystemInfo.LastWriteTime;
            set => FileSystemInfo.LastWriteTime = value;
        }

        public DateTime LastWriteTimeUtc
        {
            get => FileSystemInfo.LastWriteTimeUtc;
            set => FileSystemInfo.LastWriteTimeUtc = value;
        }

        public void Delete() => FileSystemInfo.Delete();

        /// <summary>
        /// Re-reads attributes and existence.
        /// </summary>
        public void Refresh() => FileSystemInfo.Refresh();
    }
}
