namespace EvroBex.Contracts.ApiContracts
{
    [System.Runtime.Serialization.DataContract]
    public class LogDumpRequest
    {
        [System.Runtime.Serialization.DataMember(Name = "uuid")]
        public string Uuid { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "file")]
        public string File { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "log_content")]
        public string LogContent { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "timestamp")]
        public string Timestamp { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "start_timestamp")]
        public string StartTimestamp { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "end_timestamp")]
        public string EndTimestamp { get; set; }
    }
}
