using System;
using System.IO;

namespace Brinefen.Pal.Windows.IO
{
    /// <summary>Implementation of <see cref="IDriveInfoFactory"/>, <see cref="IDirectoryInfoFactory"/> and
    /// <see cref="IFileInfoFactory"/>, which creates instances of <see cref="DriveInfoWrap"/>,
    /// <see cref="DirectoryInfoWrap"/>, <see cref="FileInfoWrap"/>.</summary>
    public class FileSystemInfoFactory : IDriveInfoFactory, IDirectoryInfoFactory, IFileInfoFactory
    {
        /// <summary>
        /// Explicit implementations: these members are reachable only through the factory
        /// interfaces.
        /// </summary>
        IDriveInfo IDriveInfoFactory.Create(string name)
        {
            return new DriveInfoWrap(name);
        }

        /// <summary>
        /// Wraps every drive, including ones that are not ready.
        /// </summary>
        IDriveInfo[] IDriveInfoFactory.GetDrives()
        {
            return Array.ConvertAll(DriveInfo.GetDrives(),
                                    t => (IDriveInfo)new DriveInfoWrap(t));
        }

        IDirectoryInfo IDirectoryInfoFactory.Create(string path)
        {
            return new DirectoryInfoWrap(path);
        }

        IFileInfo IFileInfoFactory.Create(string fileName)
        {
            return new FileInfoWrap(fileName);
        }
    }
}
