/*
 * Appends one line per message to a file, holding time with offset, level, entry assembly version,
 * thread id and message, plus the exception text when one is given. Every registered mask pattern
 * is replaced in the finished text before it is written. A null path turns logging off. If the
 * file write fails, error entries go to the Windows Application event log instead, and
 * informational ones are dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace ZenveVia.Common.Tools.Logging
{
    /// <summary>
    /// A simple logger with the ability to mask text in log messages.
    /// </summary>
    public class SimpleCustomLogger : ICustomLogger
    {
        private readonly string filePath;
        private readonly string version;
        private readonly object sync = new object();
        private readonly Dictionary<string, string> _toMask;

        public SimpleCustomLogger(string filePath)
        {
            this.filePath = filePath;
            // ToString(3) keeps major.minor.build.
            this.version = GetEntryAssembly().GetName().Version.ToString(3);
            this._toMask = new Dictionary<string, string>();
        }

        public static string GetProductName()
        {
            // The part of the entry assembly's file name before the first dot.
            return Path.GetFileName(GetEntryAssembly().Location).Split('.').FirstOrDefault();
        }

        public SimpleCustomLogger Mask(string pattern, int keepChars)
        {
            // Dictionary.Add throws when the same pattern is registered twice. Returning this lets
            // calls be chained.
            _toMask.Add(pattern, StringHelper.Mask(pattern, keepChars));
            return this;
        }

        public void Information(string message)
        {
            WriteTextToFile(false, "INF", message, null);
        }

        public void Error(string message)
        {
            WriteTextToFile(true, "ERR", message, null);
        }

        public void Error(Exception exception, string message)
        {
            WriteTextToFile(true, "ERR", message, exception);
        }
        
        private void WriteTextToFile(bool isError, string level, string message, Exception exception = null)
        {
            if (filePath == null)
            {
                return;
            }
            var timeString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture);
            var threadId = Thread.CurrentThread.ManagedThreadId;
            var text = exception == null ?
                $"{timeString} [{level}] v{version} ({threadId}) {message}\r\n" :
                $"{timeString} [{level}] v{version} ({threadId}) {message}\r\n{exception}\r\n";
            // Masking runs on the whole line, so secrets inside exception text are replaced too.
            // Patterns are applied one after another in dictionary order.
            text = Mask(text);
            try
            {
                // The lock serializes writes from this instance only.
                lock (sync)
                {
                    File.AppendAllText(filePath, text);
                }
            }
            catch (Exception)
            {
                if (isError)
                {
                    WriteToEventLog(text);
                }
            }
        }

        private void WriteToEventLog(string text)
        {
            try
            {
                using (EventLog eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "Application";
                    // Writes an error entry with event id 101 and category 1. Any failure here is
                    // swallowed, so logging never throws to the caller.
                    eventLog.WriteEntry(text, EventLogEntryType.Error, 101, 1);
                }
            }
            catch
            {
            }
        }

        private string Mask(string text)
        {
            foreach (var mask in _toMask)
            {
                text = text.Replace(mask.Key, mask.Value);
            }

            return text;
        }

        private static Assembly GetEntryAssembly()
        {
            return Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        }
    }
}
