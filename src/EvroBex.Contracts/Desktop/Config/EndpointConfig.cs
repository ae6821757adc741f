namespace EvroBex.Contracts.Desktop.Config
{
    /// <summary>
    /// Endpoint configuration
    /// </summary>
    public class EndpointConfig : IEndpointConfig
    {
        /// <summary>
        /// Connection environment
        /// </summary>
        public string Environment { get; set; }

        /// <summary>
        /// Log dumper url
        /// </summary>
        public string LogDumperUrl { get; set; }

        /// <summary>
        /// Update server url
        /// </summary>
        public string UpdateServerUrl { get; set; }

        /// <summary>
        /// main api url for Brinefen
        /// </summary>
        public string ApiUrl { get; set; }

        /// <summary>
        /// Direct api url for Brinefen
        /// </summary>
        public string DirectApiUrl { get; set; }

        /// <summary>
        /// Freebird url for Brinefen
        /// </summary>
        public string FreebirdUrl { get; set; }

        /// <summary>
        /// Chat url for Brinefen
        /// </summary>
        public string ChatUrl { get; set; }

        /// <summary>
        /// Like the other urls here, this is an unchecked string. It stays null until the caller
        /// sets it.
        /// </summary>
        public string FilePusherUrl { get; set; }
    }
}
