/*
 * Serializable list of output entries from a process run, rendered as text by appending each entry
 * as one line.
 */
namespace ZenveVia.Common.Tools
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Text;

    [DataContract]
    public class ProcessOutput
    {
        /// <summary>
        /// A single shared instance, so every result given Empty refers to the same Entries list.
        /// </summary>
        public static readonly ProcessOutput Empty = new ProcessOutput();

        [DataMember]
        public List<ProcessOutputEntry> Entries { get; set; } = new List<ProcessOutputEntry>();

        /// <summary>
        /// Output entries get normalPrefix, Error and Exception entries get errorPrefix, and any
        /// other kind is skipped. The same builder is returned for chaining.
        /// </summary>
        public StringBuilder ToString(StringBuilder builder, string normalPrefix = "", string errorPrefix = "")
        {
            foreach (var line in Entries)
                switch (line.Kind)
                {
                    case ProcessOutputEntryKind.Output:
                        builder.Append(normalPrefix)
                            .AppendLine(line.Text);
                        break;

                    case ProcessOutputEntryKind.Error:
                    case ProcessOutputEntryKind.Exception:
                        builder.Append(errorPrefix)
                            .AppendLine(line.Text);
                        break;
                }

            return builder;
        }
    }
}
