/*
 * Wraps System.IO file and directory operations behind IFileSystemTools and adds retries,
 * parent-directory creation and JSON reading on top. Writes create any missing parent directories
 * first. Except for WriteAllText with overwrite, they append to existing files. Deletes and copies
 * retry around transient IOException or access failures. Directory deletion walks the tree
 * bottom-up through DeleteDirectoryInternal, and each file in it goes through DeleteFile with its
 * own retry loop, so the two retry levels multiply. Reads open files with sharing flags that let
 * other writers keep the file open, and the typed readers parse the whole text as JSON with
 * Newtonsoft.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;
using EvroBex.Core.Services;

namespace EvroBex.Core.Tools
{
    public class FileSystemTools : IFileSystemTools
    {
        /// <summary>
        /// Shared instance for callers that don't inject IFileSystemTools; the class holds no
        /// fields, so one instance serves every caller.
        /// </summary>
        public static readonly IFileSystemTools Default = new FileSystemTools();

        public void DeleteDirectoryIfExist(string directoryPath)
        {
            if (Directory.Exists(directoryPath))
            {
                DeleteDirectory(directoryPath);
            }
        }

        /// <summary>
        /// Makes ten guarded attempts with 50 ms pauses, swallowing only IOException and
        /// UnauthorizedAccessException, then makes one last unguarded attempt whose exception
        /// reaches the caller.
        /// </summary>
        public void DeleteDirectory(string directoryPath)
        {
            var attemptCounter = 0;

            do
            {
                try
                {
                    // Each attempt restarts the whole walk, so files removed by an earlier attempt
                    // are simply not found again.
                    DeleteDirectoryInternal(directoryPath);
                    return;
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }

                Thread.Sleep(50); //retry deleting in a moment
                attemptCounter++;
            } while (attemptCounter < 10);

            // Eleventh attempt outside the try, so a directory that still can't be removed
            // surfaces its real exception.
            DeleteDirectoryInternal(directoryPath);
        }

        public bool IsDirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public bool IsFileExists(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// A missing file is a no-op; otherwise DeleteFileInternal gets up to five tries, and the
        /// last exception it recorded is rethrown.
        /// </summary>
        public void DeleteFile(string path)
        {
            if (!IsFileExists(path))
            {
                return;
            }

            if (DeleteFileInternal(path, out var ex))
            {
                return;
            }

            if (ex != null)
            {
                throw ex;
            }

            throw new Exception($"Unknown exception of deleting '{path}' file");
        }

        /// <summary>
        /// With overwrite the file is deleted first and reopened with FileMode.Create, so it ends
        /// up holding exactly content; without it FileMode.Append adds content after whatever is
        /// already there.
        /// </summary>
        public void WriteAllText(string path, string content, bool overwrite = false)
        {
            // make sure the directory exists
            CreateDirectoriesAlongFilePath(path);

            if (overwrite && IsFileExists(path))
            {
                DeleteFile(path);
            }

            using (var fileStream = new FileStream(path, overwrite ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.Read))
            using (var fileWriter = new StreamWriter(fileStream))
            {
                fileWriter.Write(content);
            }
        }

        /// <summary>
        /// Same flow as WriteAllText, but the stream is opened with FileShare.None, so other
        /// handles can't even read the file while it is being written.
        /// </summary>
        public async Task WriteAllTextAsync(string path, string content, bool overwrite = false)
        {
            // make sure the directory exists
            CreateDirectoriesAlongFilePath(path);

            if (overwrite && IsFileExists(path))
            {
                DeleteFile(path);
            }

            await using var fileStream = new FileStream(path, overwrite ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None);
            await using var fileWriter = new StreamWriter(fileStream);
            await fileWriter.WriteAsync(content);
        }

        /// <summary>
        /// Appends rather than replaces, so calling this twice on one path leaves both byte arrays
        /// in the file, one after the other.
        /// </summary>
        public void WriteAllBytes(string path, byte[] bytes)
        {
            CreateDirectoriesAlongFilePath(path);
            using var fileStream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.None);
            fileStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Copies from the current position of inputStream to its end and appends to the file; the
        /// caller keeps ownership of inputStream, which is not disposed here.
        /// </summary>
        public void WriteStream(string path, Stream inputStream)
        {
            CreateDirectoriesAlongFilePath(path);
            using var fileStream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.None);
            inputStream.CopyTo(fileStream);
        }

        public async Task WriteStreamAsync(string path, Stream inputStream)
        {
            CreateDirectoriesAlongFilePath(path);
            await using var fileStream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.None);
            await inputStream.CopyToAsync(fileStream);
        }

        /// <summary>
        /// Takes the directory portion of the path, so for "a/b/c.txt" it ensures "a/b" exists.
        /// </summary>
        public void CreateDirectoriesAlongFilePath(string filePath)
        {
            var directory = Path.GetDirectoryName(filePath);

            CreateDirectoryIfNotExist(directory);
        }

        public Stream OpenFile(string path)
        {
            return File.OpenRead(path);
        }

        /// <summary>
        /// Returns bare file names, not full paths, and only from the top level of targetPath.
        /// </summary>
        public string[] GetFilesFromDir(string targetPath)
        {
            var targetPathFiles = Directory.GetFiles(targetPath);
            var fileNames = targetPathFiles.Select(Path.GetFileName);
            return fileNames.ToArray();
        }

        /// <summary>
        /// FileShare.ReadWrite lets the read proceed while another process holds the file open for
        /// writing; the buffer is sized from the length at open time, so the cast to int limits
        /// this to files under 2 GB.
        /// </summary>
        public byte[] ReadAllBytes(string path)
        {
            using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var bytes = new byte[fileStream.Length];
                fileStream.Read(bytes, 0, (int) fileStream.Length);
                return bytes;
            }
        }

        /// <summary>
        /// offset is a byte position, not a character index; the StreamReader starts decoding from
        /// there.
        /// </summary>
        public string ReadAllText(string path, long offset = 0)
        {
            using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                fileStream.Seek(offset, SeekOrigin.Begin);

                using (var fileReader = new StreamReader(fileStream))
                {
                    return fileReader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Unlike the synchronous ReadAllText, this opens with FileShare.ReadWrite, so it also
        /// works on files another handle is still writing.
        /// </summary>
        public async Task<string> ReadAllTextAsync(string path, long offset = 0)
        {
            await using var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            fileStream.Seek(offset, SeekOrigin.Begin);

            using var fileReader = new StreamReader(fileStream);
            return await fileReader.ReadToEndAsync();
        }

        /// <summary>
        /// Reads the whole file and deserializes it with Newtonsoft's default settings; a type
        /// mismatch throws a JsonException from the deserializer.
        /// </summary>
        public async Task<T> ReadAllTextAsAsync<T>(string path)
        {
            var obj = await ReadAllTextAsync(path);
            return JsonConvert.DeserializeObject<T>(obj);
        }

        public T ReadAllTextAs<T>(string path)
        {
            var obj = ReadAllText(path);
            return JsonConvert.DeserializeObject<T>(obj);
        }

        /// <summary>
        /// Reads at most count characters starting at byte offset; ReadBlockAsync keeps reading
        /// until count is reached or the file ends, so a shorter string means end of file.
        /// </summary>
        public async Task<string> ReadTextAsync(string path, int count, long offset = 0)
        {
            await using var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            fileStream.Seek(offset, SeekOrigin.Begin);

            using var fileReader = new StreamReader(fileStream);
            var buffer = new char[count];
            var read = await fileReader.ReadBlockAsync(buffer, 0, count);
            // Only the first read characters are used, so unused buffer slots never appear in the
            // result.
            return new string(buffer, 0, read);
        }

        /// <summary>
        /// Up to six attempts with 250 ms between them; any exception, including one from creating
        /// the destination folder, triggers a retry.
        /// </summary>
        public void CopyFile(string sourcePath, string destPath, bool overwrite)
        {
            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException("Source file not found at " + sourcePath);
            }

            int attemptCounter = 0;
            while (true)
            {
                try
                {
                    CreateDirectoriesAlongFilePath(destPath);
                    File.Copy(sourcePath, destPath, overwrite);
                    Log.Debug("Copied file from {source} to {dest}", sourcePath, destPath);
                    break;
                }
                catch (Exception e)
                {
                    // The counter is compared before it is incremented, so failures with counters
                    // 0 to 4 retry and the sixth failure (counter 5) throws with the last error as
                    // inner exception.
                    if (attemptCounter++ == 5)
                    {
                        throw new IOException("Failed to copy file from " + sourcePath + " to " + destPath, e);
                    }

                    Log.Warning(e, "Can't copy file from {source} to {dest}", sourcePath, destPath);
                    Thread.Sleep(250);
                }
            }
        }

        /// <summary>
        /// Returns early when both paths resolve to the same full path, since deleting the
        /// destination for overwrite would otherwise delete the source itself.
        /// </summary>
        public void MoveFile(string sourcePath, string destPath, bool overwrite)
        {
            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException("Source file not found at " + sourcePath);
            }

            if (Path.GetFullPath(sourcePath) == Path.GetFullPath(destPath))
            {
                return;
            }

            int attemptCounter = 0;
            while (true)
            {
                try
                {
                    CreateDirectoriesAlongFilePath(destPath);

                    // The destination is deleted before the move when overwrite is set; without
                    // overwrite, an existing destination makes File.Move throw, which is retried
                    // like any other failure.
                    if (overwrite && File.Exists(destPath))
                    {
                        File.Delete(destPath);
                    }

                    File.Move(sourcePath, destPath);
                    Log.Debug("Copied file from {source} to {dest}", sourcePath, destPath);
                    break;
                }
                catch (Exception e)
                {
                    // Same retry rule as CopyFile: at most six attempts before the IOException is
                    // thrown.
                    if (attemptCounter++ == 5)
                    {
                        throw new IOException("Failed to copy file from " + sourcePath + " to " + destPath, e);
                    }

                    Log.Warning(e, "Can't copy file from {source} to {dest}", sourcePath, destPath);
                    Thread.Sleep(250);
                }
            }
        }

        public Stream FileCreate(string path)
        {
            return File.Create(path);
        }

        public void ExtractZipArchiveToDirectory(string archivePath, string destPath, bool overwrite = false)
        {
            System.IO.Compression.ZipFile.ExtractToDirectory(archivePath, destPath, overwrite);
        }

        public void CreateZipArchiveFromDirectory(string sourcePath, string destPath)
        {
            System.IO.Compression.ZipFile.CreateFromDirectory(sourcePath, destPath);
        }

        public async Task CopyStreamToFile(Stream source, FileStream dest)
        {
            await source.CopyToAsync(dest);
        }

        /// <summary>
        /// Files at each level are copied with overwrite true, so existing destination files are
        /// replaced; subdirectories are copied only when copySubDirs is set.
        /// </summary>
        public void CopyDirectory(string sourceDirName, string destDirName, bool copySubDirs)
        {
            var dir = new DirectoryInfo(sourceDirName);

            // If the source directory doesn't exist, throw an exception.
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: "
                                                     + sourceDirName);
            }

            // If the destination directory doesn't exist, create it. 
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            var files = dir.GetFiles();
            foreach (var file in files)
            {
                string tempPath = Path.Combine(destDirName, file.Name);
                // Goes through CopyFile, so each file gets its own retry loop and parent-folder
                // creation.
                CopyFile(file.FullName, tempPath, true);
            }

            // If copying subdirectories, copy them and their contents to new location. 
            if (copySubDirs)
            {
                var dirs = dir.GetDirectories();
                foreach (var subdir in dirs)
                {
                    var tempPath = Path.Combine(destDirName, subdir.Name);
                    // The recursive call passes true, so once subdirectories are requested the
                    // whole tree below is copied.
                    CopyDirectory(subdir.FullName, tempPath, true);
                }
            }
        }

        public void CreateDirectoryIfNotExist(string folderPath)
        {
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }
        }

        /// <summary>
        /// Returns only the last segment of each immediate subdirectory path, for example "logs"
        /// for "C:\\app\\logs".
        /// </summary>
        public string[] GetDirectoriesNamesFromPath(string path)
        {
            return Directory.GetDirectories(path).Select(Path.GetFileName).ToArray();
        }

        public IFileSystemWatcher CreateFileSystemWatcher(string path)
        {
            return new EvroBex.Core.Services.FileSystemWatcher(path);
        }

        public DateTime GetCreationTime(string path)
        {
            return File.GetCreationTime(path);
        }

        public async Task WriteAllBytesAsync(string path, byte[] bytes)
        {
            // make sure the directory exists
            CreateDirectoriesAlongFilePath(path);

            // Appends like WriteAllBytes; there is no overwrite option here.
            await using var fileStream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.None);
            await fileStream.WriteAsync(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Deletes every file and then every subdirectory, recording only the first error but still
        /// trying the rest. It throws before removing the directory itself, because the
        /// non-recursive Directory.Delete would fail on a directory that isn't empty.
        /// </summary>
        private void DeleteDirectoryInternal(string directoryPath)
        {
            Exception lastError = null;
            foreach (var filePath in Directory.GetFiles(directoryPath))
            {
                try
                {
                    // DeleteFile can block for up to five seconds per stubborn file, so a tree
                    // with many locked files can take a long time per outer attempt.
                    DeleteFile(filePath);
                }
                catch (Exception e)
                {
                    if (lastError == null)
                    {
                        lastError = e;
                    }
                }
            }

            foreach (var dirPath in Directory.GetDirectories(directoryPath))
            {
                try
                {
                    DeleteDirectoryInternal(dirPath);
                }
                catch (Exception e)
                {
                    if (lastError == null)
                    {
                        lastError = e;
                    }
                }
            }

            if (lastError != null)
            {
                throw new IOException("Error deleting directory " + directoryPath, lastError);
            }

            Directory.Delete(directoryPath, false);
        }

        /// <summary>
        /// Clears attributes such as read-only before each delete, since File.Delete fails on
        /// read-only files. It tries five times and sleeps one second after every failure,
        /// including the last. On success it resets lastException to null.
        /// </summary>
        private bool DeleteFileInternal(string filePath, out Exception lastException)
        {
            var attempts = 0;
            lastException = null;
            while (attempts < 5)
            {
                try
                {
                    File.SetAttributes(filePath, FileAttributes.Normal);
                    File.Delete(filePath);
                    lastException = null;
                    return true;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                }

                attempts++;
                Thread.Sleep(1000);
            }

            return false;
        }
    }
}
