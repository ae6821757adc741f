/*
 * Declares a disposable watcher that raises Changed with standard FileSystemEventArgs, and the
 * holder disposes it when done.
 */
using System;
using System.IO;

namespace EvroBex.Core.Services
{
    public interface IFileSystemWatcher : IDisposable
    {
        event EventHandler<FileSystemEventArgs> Changed;
    }
}
