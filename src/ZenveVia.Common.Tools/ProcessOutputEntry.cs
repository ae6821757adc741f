/*
 * One line of process output tagged with its kind; ToString gives only the text, while the
 * debugger display shows both.
 */
namespace ZenveVia.Common.Tools
{
    using System.Diagnostics;
    using System.Runtime.Serialization;

    [DebuggerDisplay("{Kind} {Text}")]
    [DataContract]
    public class ProcessOutputEntry
    {
        [DataMember]
        public ProcessOutputEntryKind Kind { get; set; }

        [DataMember]
        public string Text { get; set; }

        public override string ToString()
        {
            return Text;
        }
    }
}
