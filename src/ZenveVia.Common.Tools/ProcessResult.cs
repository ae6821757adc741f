/*
 * Outcome of running a process: whether it completed correctly, its exit code, an error message
 * and the captured output. The factory methods build completed or failed results from a
 * ProcessOutputBuilder snapshot. The text helpers render the output followed by the status line or
 * the error message.
 */
namespace ZenveVia.Common.Tools
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text;

    /// <summary>
    /// Результат выполнения скрипта
    /// </summary>
    [DataContract]
    public class ProcessResult
    {
        /// <summary>
        /// Stays -1 for failed results, which never set it.
        /// </summary>
        [DataMember]
        public int ExitCode { get; set; } = -1;

        [DataMember]
        public bool IsCompletedCorrectly { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        [DataMember]
        public ProcessOutput Output { get; set; } = new ProcessOutput();

        /// <summary>
        /// True when any entry is an Error or Exception; stderr lines appear here only if the
        /// producer recorded them.
        /// </summary>
        public bool HadErrors => Output.Entries.Any(t => t.Kind.IsFailure());

        public ProcessResultStatus Status
        {
            get
            {
                // Exit code 0 gives Success and 1 gives Error. Any other code, such as 2, or a run
                // that did not complete correctly gives Failure.
                if (IsCompletedCorrectly)
                    switch (ExitCode)
                    {
                        case 0:
                            return ProcessResultStatus.Success;

                        case 1:
                            return ProcessResultStatus.Error;
                    }

                return ProcessResultStatus.Failure;
            }
        }

        internal IReadOnlyList<ProcessOutputEntry> Lines => Output.Entries;

        public override string ToString()
        {
            var b = new StringBuilder();
            b.AppendLine(IsCompletedCorrectly
                ? $"The process has completed correctly with exit code '{ExitCode}'."
                : "The process has completed incorrectly with message '" + ErrorMessage + "'");

            Output.ToString(b);

            return b.ToString();
        }

        /// <summary>
        /// With no builder, Output is the shared ProcessOutput.Empty instance.
        /// </summary>
        public static ProcessResult CreateCompleted(int exitCode, ProcessOutputBuilder output = null)
        {
            return new ProcessResult
            {
                IsCompletedCorrectly = true,
                ExitCode = exitCode,
                Output = output?.GetOutput() ?? ProcessOutput.Empty
            };
        }

        public static ProcessResult CreateFailed(string errorMessage, ProcessOutputBuilder output = null)
        {
            return new ProcessResult
            {
                IsCompletedCorrectly = false,
                ErrorMessage = errorMessage,
                Output = output?.GetOutput() ?? ProcessOutput.Empty
            };
        }

        /// <summary>
        /// Output lines without prefixes, followed by ErrorMessage. For a completed result
        /// ErrorMessage is null, so the text ends with a blank line.
        /// </summary>
        public string ToAllOutput()
        {
            return Output.ToString(new StringBuilder())
                .AppendLine(ErrorMessage)
                .ToString();
        }

        public string ToAllOutputWithPrefix()
        {
            return Output.ToString(new StringBuilder(), errorPrefix: "error> ")
                .AppendLine(ErrorMessage)
                .ToString();
        }
    }
}
