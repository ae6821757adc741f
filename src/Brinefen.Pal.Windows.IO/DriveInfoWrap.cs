/*
 * Adapts a DriveInfo to the drive interface by forwarding its members, and hands the root
 * directory back as a directory wrapper.
 */
using System;
using System.IO;

namespace Brinefen.Pal.Windows.IO
{
    /// <summary>
    /// Implementation of <see cref="IDriveInfo"/> which exposes all the members of
    /// a <see cref="DriveInfo"/> object via the <see cref="IDriveInfo"/> interface.
    /// </summary>
    [Serializable]
    internal class DriveInfoWrap : IDriveInfo
    {
        private readonly DriveInfo _info;

        public DriveInfoWrap(string name) : this(new DriveInfo(name)) { }
        /// <summary>
        /// A null DriveInfo throws at construction, so later member calls can rely on it being set.
        /// </summary>
        public DriveInfoWrap(DriveInfo info) => _info = info ?? throw new ArgumentNullException();

        public string Name => _info.Name;

        public DriveType DriveType => _info.DriveType;

        public string DriveFormat => _info.DriveFormat;

        public bool IsReady => _info.IsReady;

        public long AvailableFreeSpace => _info.AvailableFreeSpace;

        public long TotalFreeSpace => _info.TotalFreeSpace;

        public long TotalSize => _info.TotalSize;

        /// <summary>
        /// Built from the drive name, so C:\ becomes a directory wrapper for C:\, created anew on
        /// each read.
        /// </summary>
        public IDirectoryInfo RootDirectory => new DirectoryInfoWrap(Name);

        public string VolumeLabel
        {
            get => _info.VolumeLabel;
            set => _info.VolumeLabel = value;
        }

        public override string ToString() => Name;
    }
}
