/*
 * Gathers output, error and exception lines of a running process under a shared character budget
 * and hands out snapshots as ProcessOutput. Lines may be added from different stream threads at
 * once, so the entry list and the remaining budget share one lock.
 */
namespace ZenveVia.Common.Tools
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class ProcessOutputBuilder
    {
        private const string SizeLimitExceedMessage = "\n(Script results were truncated because they were too large)\n";
        private const int SizeLimitDefault = 10 * 1024;
        private const int SizeLimitMax = 10 * 1024 * 1024;

        private readonly List<ProcessOutputEntry> _entries;
        private readonly object _lock;

        private int _free;

        public ProcessOutputBuilder()
            : this(null)
        {
        }

        /// <summary>
        /// Null means 10240 characters; zero, negative or anything over 10485760 becomes the
        /// 10485760 maximum.
        /// </summary>
        public ProcessOutputBuilder(int? sizeLimit)
        {
            _lock = new object();
            _entries = new List<ProcessOutputEntry>();
            var sizeLimitLocal = sizeLimit ?? SizeLimitDefault;
            if (sizeLimitLocal <= 0 || sizeLimitLocal > SizeLimitMax)
                sizeLimitLocal = SizeLimitMax;
            _free = sizeLimitLocal;
        }

        public ProcessOutputBuilder AddOutput(string text)
        {
            return Add(ProcessOutputEntryKind.Output, text);
        }

        public ProcessOutputBuilder AddError(string text)
        {
            return Add(ProcessOutputEntryKind.Error, text);
        }

        public ProcessOutputBuilder AddException(string text)
        {
            return Add(ProcessOutputEntryKind.Exception, text);
        }

        public ProcessOutputBuilder Add(ProcessOutputEntryKind kind, string text)
        {
            // Quick exit once the budget is spent; the check is repeated under the lock because
            // another thread may change _free meanwhile.
            if (_free <= 0) return this;

            lock (_lock)
            {
                if (_free <= 0) return this;

                // Example: with 5 free and an 8-character text, _free becomes -3 and Remove(5)
                // keeps five characters plus the truncation notice. All later text is then
                // dropped.
                _free -= text.Length;
                if (_free < 0)
                {
                    text = text.Remove(text.Length + _free) + SizeLimitExceedMessage;
                    _free = 0;
                }

                _entries.Add(new ProcessOutputEntry {Kind = kind, Text = text});
            }

            return this;
        }

        public ProcessOutput GetOutput()
        {
            lock (_lock)
            {
                return new ProcessOutput
                {
                    Entries = _entries.ToList()
                };
            }
        }
    }
}
