/*
 * Declares file and directory helpers covering existence checks, reading and writing text, bytes
 * and streams, copying, moving and deleting, zip extraction and creation, creation times, and
 * creation of watchers. Synchronous and asynchronous forms sit side by side for several of the
 * read and write operations.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using EvroBex.Core.Services;

namespace EvroBex.Core.Tools
{
    public interface IFileSystemTools
    {
        void DeleteDirectoryIfExist(string path);
        void DeleteDirectory(string directoryPath);
        bool IsDirectoryExists(string path);
        bool IsFileExists(string path);
        void DeleteFile(string path);
        /// <summary>
        /// overwrite defaults to false, so callers pass true to allow existing content to be
        /// replaced.
        /// </summary>
        void WriteAllText(string path, string content, bool overwrite = false);
        Task WriteAllTextAsync(string path, string content, bool overwrite = false);
        /// <summary>
        /// offset defaults to 0, so reading starts at the beginning unless a start position is
        /// given.
        /// </summary>
        string ReadAllText(string path, long offset = 0);
        byte[] ReadAllBytes(string path);
        Task<string> ReadAllTextAsync(string path, long offset = 0);
        /// <summary>
        /// The result is a nullable T, so callers must handle null.
        /// </summary>
        Task<T?> ReadAllTextAsAsync<T>(string path);
        T? ReadAllTextAs<T>(string path);
        /// <summary>
        /// count limits how much is read, starting at offset, which is 0 unless given.
        /// </summary>
        Task<string> ReadTextAsync(string path, int count, long offset = 0);
        void CreateDirectoryIfNotExist(string folderPath);
        void CopyDirectory(string sourceDirName, string destDirName, bool copySubDirs);
        void CopyFile(string sourcePath, string destPath, bool overwrite);
        void MoveFile(string sourcePath, string destPath, bool overwrite);
        /// <summary>
        /// The returned Stream belongs to the caller, who must dispose it.
        /// </summary>
        Stream FileCreate(string path);
        void ExtractZipArchiveToDirectory(string archivePath, string destPath, bool overwrite = false);
        void CreateZipArchiveFromDirectory(string sourcePath, string destPath);
        /// <summary>
        /// dest is a concrete FileStream rather than any Stream, so the caller opens and later
        /// disposes the destination file itself.
        /// </summary>
        Task CopyStreamToFile(Stream source, FileStream dest);
        string[] GetDirectoriesNamesFromPath(string path);
        void CreateDirectoriesAlongFilePath(string filePath);
        Stream OpenFile(string path);
        string[] GetFilesFromDir(string targetPath);
        void WriteStream(string path, Stream inputStream);
        void WriteAllBytes(string path, byte[] bytes);
        Task WriteStreamAsync(string path, Stream inputStream);
        /// <summary>
        /// The returned watcher is IDisposable, so the caller owns disposing it.
        /// </summary>
        IFileSystemWatcher CreateFileSystemWatcher(string path);

        DateTime GetCreationTime(string path);
    }
}
