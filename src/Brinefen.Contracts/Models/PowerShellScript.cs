/*
 * Carries a script's text with its module names, named string variables and a timeout. All four
 * members are DataContract members, so the DataContract serializer writes every one of them.
 */
namespace Brinefen.Contracts.Models
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class PowerShellScript
    {
        [DataMember]
        public string Script { get; set; }

        [DataMember]
        public string[] Modules { get; set; }

        [DataMember]
        public Dictionary<string, string> Variables { get; set; }

        /// <summary>
        /// An unset value is TimeSpan.Zero, because TimeSpan is a struct.
        /// </summary>
        [DataMember]
        public TimeSpan Timeout { get; set; }
    }
}
