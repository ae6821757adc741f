/*
 * Uploads log files chunk by chunk and remembers how far each file has been sent. DumpLogs takes a
 * machine-wide mutex, so only one dump runs at a time across all processes, then walks every file
 * in LogsPath. Each file is read from its saved offset in chunks of ChunkSizeForLogDump and cut
 * back to whole log entries. The chunk is posted through the backend API, and the offset is
 * advanced and saved. Files from earlier days are deleted once fully sent, while only complete
 * entries of today's file go out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using EvroBex.Contracts.Desktop;
using EvroBex.Core.Tools;
using EvroBex.LogDumper.Models;

namespace EvroBex.LogDumper.Services
{
    public class LogDumperService
    {
        public LogDumperService(ILogger logger, IEnvironment environment, IFileSystemTools fileSystemTools, ILogDumperBackendApiService backendApi, ILogDumperConfigService logDumperConfig)
        {
            _logger = logger;
            this.backendApi = backendApi;
            this.environment = environment;
            this.logDumperConfig = logDumperConfig;
            this.fileSystemTools = fileSystemTools;
        }

        public void DumpLogs()
        {
            // Every mode uses this one name, so a run-once or metrics process and the hourly job
            // never dump at the same time.
            using var mutex = new Mutex(false, MutexName);
            while (true)
            {
                try
                {
                    _logger.Information("Checking if Mutex is unlocked: {MutexName}", MutexName);
                    // Each attempt waits up to five minutes, then pauses a second and tries again,
                    // with no overall limit. When a mutex is abandoned, this thread owns it once
                    // the exception is thrown, so the dump goes ahead and the release in finally
                    // is valid.
                    if (mutex.WaitOne(TimeSpan.FromMinutes(5), false))
                    {
                        _logger.Information("Mutex unlocked: {MutexName}", MutexName);
                        break;
                    }

                    _logger.Information("Mutex locked: {MutexName}", MutexName);
                    Task.Delay(TimeSpan.FromSeconds(1)).Wait();
                }
                catch (AbandonedMutexException _)
                {
                    _logger.Information("Mutex abandoned: {MutexName}", MutexName);
                    break;
                }
            }

            try
            {
                // The async dump is waited on synchronously so the thread that acquired the mutex
                // is the one that releases it, as Mutex requires.
                DumpLogsInternal().GetAwaiter().GetResult();
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        public async Task DumpLogsInternal()
        {
            try
            {
                // Files are handled one after another with a 100 ms pause. Failed posts are
                // handled per chunk; any other exception is logged and rethrown, which skips the
                // remaining files.
                var files = fileSystemTools.GetFilesFromDir(environment.LogsPath);
                _logger.Information("Starting log dump for {FilesCount} files", files.Length);

                foreach (var file in files)
                {
                    var path = Path.Combine(environment.LogsPath, file);
                    _logger.Information("Starting log dump for file: {FilePath}", path);

                    await DumpLogFile(path);
                    await Task.Delay(TimeSpan.FromMilliseconds(100));
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Log dump failed.");
                throw;
            }
        }

        private async Task DumpLogFile(string filePath)
        {
            // Chunks keep being read while the last one filled the whole chunk size and was sent.
            // The loop stops after a short chunk, an empty one or a failed post.
            while (await DumpLogFileChunk(filePath))
            {
                _logger.Information(
                    "Subsequent chunk processing required for log file: {FilePath}",
                    filePath
                );

                await Task.Delay(TimeSpan.FromMilliseconds(100));
            }
        }

        private async Task<bool> DumpLogFileChunk(string filePath)
        {
            _logger.Information("Chunk processing log file: {FilePath}", filePath);
            var fileName = Path.GetFileNameWithoutExtension(filePath);

            // A name ending in today's yyyyMMdd marks a file still being written: its last entry
            // may be incomplete, and the file is never deleted.
            var isToday = fileName.EndsWith(DateTime.Today.ToString("yyyyMMdd"));

            // Offsets are keyed by full path and count the bytes already sent; a file with no
            // entry starts at 0.
            var originalOffset = logDumperConfig.Offsets.GetValueOrDefault(filePath, defaultValue: 0);

            var content = await fileSystemTools.ReadTextAsync(
                filePath,
                logDumperConfig.ChunkSizeForLogDump,
                originalOffset
            );

            // A chunk that fills the requested size means more text may follow. If exactly one
            // chunk was left, the next read comes back empty.
            var moreCharactersLeftToRead = content.Length == logDumperConfig.ChunkSizeForLogDump;

            var (startTime, endTime, processedLength) = ParseLogContent(content);
            // An earlier day's file whose read came back short has been read to its end.
            var isDoneWithFile = !isToday && !moreCharactersLeftToRead;

            // The whole chunk is sent when an old file is finished, or when a full chunk has no
            // cut point: an entry longer than the chunk, or no timestamped line after the first.
            // Without this the loop would reread the same full chunk forever.
            if (isDoneWithFile || processedLength == 0 && moreCharactersLeftToRead)
            {
                processedLength = content.Length;
            }

            // This is reached on an empty read, or on a short chunk of today's file with no cut
            // point. For an earlier day's file an empty read means everything was sent before, so
            // the file and its offset are removed.
            if (processedLength == 0)
            {
                _logger.Information("No logs to send from {path}", filePath);

                if (!isToday)
                {
                    fileSystemTools.DeleteFile(filePath);
                    logDumperConfig.Offsets.Remove(filePath);
                    logDumperConfig.Save();
                }

                return false;
            }

            // Re-parsing the shortened text keeps the reported range inside what is sent;
            // otherwise the held-back last entry would set the end time.
            var contentToSend = content[..processedLength];
            if (processedLength < content.Length)
            {
                (startTime, endTime, _) = ParseLogContent(contentToSend);
            }

            // The request timestamp falls back from the first entry's time to the last entry's
            // time to the current time.
            var timestamp = startTime ?? endTime ?? DateTime.Now;
            var trimmedFileName = TrimTimestamp(filePath);

            try
            {
                await backendApi.SendLogDump(timestamp, trimmedFileName, contentToSend, startTime, endTime);
                _logger.Information(
                    "Logs from {file} for date range {startTime} - {endTime} were successfully dumped",
                    filePath,
                    startTime,
                    endTime
                );
            }
            catch (Exception e)
            {
                _logger.Warning(e, "Can't dump logs from file {file}", filePath);

                // Returning without touching the offset ends this file for now, and the same chunk
                // is read and sent again on the next run.
                return false;
            }

            // The offset grows by the byte count of the sent text in Encoding.Default, which is
            // UTF-8 on .NET Core. Three ASCII characters add 3, and one é adds 2.
            logDumperConfig.Offsets[filePath] = originalOffset + Encoding.Default.GetByteCount(contentToSend);

            if (isDoneWithFile)
            {
                fileSystemTools.DeleteFile(filePath);
                logDumperConfig.Offsets.Remove(filePath);
            }

            logDumperConfig.Save();

            return moreCharactersLeftToRead;
        }

        /// <summary>
        /// Parses a chunk of log content to identify the earliest and the latest timestamps available within the chunk.
        /// Also, it calculates the length of processed content based on these timestamps.
        /// </summary>
        /// <param name="content">The log content chunk to be parsed.</param>
        /// <returns>A tuple containing the earliest log time, the latest log time, and the length of the processed content.</returns>
        private (DateTime? earliestLogTime, DateTime? latestLogTime, int processedLength) ParseLogContent(string content)
        {
            // The forward scan takes the first line that starts with a timestamp as the earliest
            // time, so it relies on entries being in time order; lines without one, such as
            // wrapped message text, are skipped.
            DateTime? earliestTime = null;
            var startIndexToParseTimestamp = -1;

            // Find the earliest timestamp in the content.
            while (true)
            {
                var endIndexOfLine = content.IndexOf("\n", startIndexToParseTimestamp + 1, StringComparison.Ordinal);
                if (endIndexOfLine == -1)
                {
                    endIndexOfLine = content.Length;
                }

                var line = content.Substring(
                    startIndexToParseTimestamp + 1,
                    endIndexOfLine - startIndexToParseTimestamp - 1
                );
                earliestTime = ExtractTimestamp(line);

                startIndexToParseTimestamp = endIndexOfLine;

                if (earliestTime != null || endIndexOfLine == content.Length)
                {
                    break;
                }
            }

            DateTime? latestTime = null;
            startIndexToParseTimestamp = content.Length;

            // Find the latest timestamp in the content.
            while (true)
            {
                var previousLineEnd = content.LastIndexOf("\n", startIndexToParseTimestamp - 1, StringComparison.Ordinal);
                var line = content.Substring(previousLineEnd + 1, startIndexToParseTimestamp - previousLineEnd - 1);
                latestTime = ExtractTimestamp(line);

                startIndexToParseTimestamp = previousLineEnd;

                // The scan stops at the last timestamped line or at the start of the text. If that
                // line begins at index 0, the index becomes -1, so a chunk with only one entry has
                // no cut point.
                if (latestTime != null || startIndexToParseTimestamp <= 0)
                {
                    break;
                }
            }

            // processedLength is the index of the newline just before the last timestamped line,
            // so that last entry is held back. In A\nB\nC with timestamps on A and C, it is 3:
            // A\nB is sent and \nC is read again next time.
            var processedLength = startIndexToParseTimestamp == -1 ? 0 : startIndexToParseTimestamp;

            return (earliestTime, latestTime, processedLength);
        }

        private DateTime? ExtractTimestamp(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return null;
            }

            // A line starts an entry only if it begins with a yyyy-MM-dd HH:mm:ss time and later
            // contains a bracketed word. Other lines count as continuation of the previous entry.
            var match = logLinePrefixRegex.Match(line);

            if (!match.Success)
            {
                return null;
            }

            var timestamp = match.Groups["datetime"].Value;

            // Only the 19 captured characters are parsed, as local time. Digits that do not form a
            // real date or time make ParseExact throw, which aborts the whole dump.
            return DateTime.ParseExact(
                timestamp,
                LogLineDatetimeFormat,
                provider: null,
                DateTimeStyles.AssumeLocal
            );
        }

        /// <summary>
        /// Removes a trailing eight-digit stamp from the name without its extension, so every day's
        /// file of one log is sent under one name; app12345678.log becomes app. The lookbehind
        /// keeps a name made only of eight digits.
        /// </summary>
        private static string TrimTimestamp(string path)
        {
            var fileName = Path.GetFileNameWithoutExtension(path);
            var dateRegex = new Regex(@"(?<=.)\d{8}$");
            return dateRegex.Replace(fileName, string.Empty);
        }

        private readonly ILogDumperBackendApiService backendApi;
        private readonly IEnvironment environment;
        private readonly IFileSystemTools fileSystemTools;
        private readonly ILogDumperConfigService logDumperConfig;
        private readonly ILogger _logger;

        private readonly Regex logLinePrefixRegex = new(
            @"^(?<datetime>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}).*\[\w+\]"
        );

        private const string LogLineDatetimeFormat = "yyyy-MM-dd HH:mm:ss";
        private const string MutexName = @"Global\BrinefenMSP LogDumper DumpLogs";
    }
}
