namespace EvroBex.Core.Services;

/// <summary>
///     Contains native FileSystemWatcher which can only watch existing entities
///     it contains replaced .Path that is set on the closest existing folder
///     .Filter is set to the file name
/// </summary>
public class FileSystemWatcher : IFileSystemWatcher
{
    public event EventHandler<FileSystemEventArgs> Changed;

    private readonly System.IO.FileSystemWatcher nativeWatcher = new();

    public FileSystemWatcher(string path)
    {
        var filename = Path.GetFileName(path);

        nativeWatcher.IncludeSubdirectories = true;
        nativeWatcher.Path = GetTopExistingPath(path);
        nativeWatcher.Filter = filename;
        nativeWatcher.NotifyFilter = NotifyFilters.Size;
        nativeWatcher.EnableRaisingEvents = true;
        nativeWatcher.Changed += NativeWatcherOnChanged;
        nativeWatcher.Created += NativeWatcherOnChanged;
    }

    private static string GetTopExistingPath(string path)
    {
        while (!Directory.Exists(path) && Path.IsPathRooted(path)) path = Path.GetDirectoryName(path);

        return path;
    }

    private void NativeWatcherOnChanged(object sender, FileSystemEventArgs e)
    {
        Changed?.Invoke(this, e);
    }

    public void Dispose()
    {
        nativeWatcher.Dispose();
    }
}
