/*
 * Walks a directory tree and reports each entry as a Result, so an unreadable directory becomes a
 * failed item instead of an exception. TryEnumerateFileSystemInfos picks a flat or a recursive
 * walk. The recursive walk is a lazy breadth-first iterator: for each dequeued directory it first
 * queues the subdirectories it can list, then yields that directory's matching entries. The search
 * pattern filters only the yielded entries, never which directories are descended into.
 * EnumerateSubtreeSafe runs the full recursive walk and keeps only the successful items.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CSharpFunctionalExtensions;
using Brinefen.Pal.Windows.IO;

namespace ZenveVia.Common.Tools.Extensions
{
    public static class DirectoryInfoExtensions
    {
        public static IEnumerable<Brinefen.Pal.Windows.IO.IFileSystemInfo> EnumerateSubtreeSafe(this IDirectoryInfo info)
        {
            // The empty pattern becomes "*" in TryEnumerateFileSystemInfos, so every entry of the
            // subtree is listed.
            var infos = info.TryEnumerateFileSystemInfos("", true);
            return infos.Where(r => r.IsSuccess).Select(r => r.Value);
        }

        public static IEnumerable<Result<IFileSystemInfo>> TryEnumerateFileSystemInfos(this IDirectoryInfo baseDir, string searchPattern = null, bool recursive = false)
        {
            searchPattern = (searchPattern == null || searchPattern == "") ? "*" : searchPattern;
            if (!recursive)
            {
                return TryEnumerateFileSystemInfosNonRecursive(baseDir, searchPattern);
            }

            return TryEnumerateFileSystemInfosRecursive(baseDir, searchPattern);
        }

        private static IEnumerable<Result<IFileSystemInfo>> TryEnumerateFileSystemInfosRecursive(this IDirectoryInfo directory, string searchPattern)
        {
            // A queue rather than recursion gives breadth-first order and keeps deep trees off the
            // call stack.
            var directoriesToVisit = new Queue<IDirectoryInfo>(Enumerable.Repeat(directory, 1));

            while (directoriesToVisit.Count > 0)
            {
                var directoryToVisit = directoriesToVisit.Dequeue();

                var subDirectories = directoryToVisit.TryEnumerateDirectoriesNonRecursive();
                foreach (var subDirectory in subDirectories)
                {
                    // Failed subdirectory listings are skipped here. Reparse points such as
                    // junctions and symlinks are not descended into, which keeps link cycles from
                    // looping forever, but they are still yielded below as entries.
                    if (subDirectory.IsSuccess && !subDirectory.Value.IsReparsePoint())
                    {
                        directoriesToVisit.Enqueue(subDirectory.Value);
                    }
                }

                var fileSystemInfos = directoryToVisit.TryEnumerateFileSystemInfosNonRecursive(searchPattern);
                foreach (var fileSystemInfo in fileSystemInfos)
                {
                    yield return fileSystemInfo;
                }
            }
        }

        private static IEnumerable<Result<IDirectoryInfo>> TryEnumerateDirectoriesNonRecursive(this IDirectoryInfo baseDir)
        {
            try
            {
                // ToList forces the whole listing inside the try, so an error raised while
                // iterating is turned into a single failed Result here rather than reaching the
                // caller.
                return baseDir.EnumerateDirectories().Select(t => Result.Ok(t)).ToList();
            }
            catch (System.Exception e)
            {
                return Enumerable.Repeat(Result.Fail<IDirectoryInfo>(e.Message), 1);
            }
        }

        private static IEnumerable<Result<IFileSystemInfo>> TryEnumerateFileSystemInfosNonRecursive(this IDirectoryInfo baseDir, string searchPattern)
        {
            try
            {
                return baseDir.EnumerateFileSystemInfos(searchPattern).Select(t => Result.Ok(t)).ToList();
            }
            catch (System.Exception e)
            {
                return Enumerable.Repeat(Result.Fail<IFileSystemInfo>(e.Message), 1);
            }
        }

        public static bool IsReparsePoint(this IFileSystemInfo fileSystemInfo)
        {
            return (fileSystemInfo.Attributes & FileAttributes.ReparsePoint) != 0;
        }
    }
}
