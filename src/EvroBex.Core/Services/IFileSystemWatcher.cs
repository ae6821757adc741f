using System;
using System.IO;

namespace EvroBex.Core.Services
{
    public interface IFileSystemWatcher
    {
        event EventHandler<FileSystemEventArgs> Changed;
    }
}
