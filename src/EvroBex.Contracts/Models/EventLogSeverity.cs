namespace EvroBex.Contracts.Models
{
    public enum EventLogSeverity
    {
        /// <summary>
        /// Aliases share values, so ToString on 2 may return either Error or High.
        /// </summary>
        Undefined = 0,
        Critical = 1,
        Error = 2,
        High = 2, // same as Error
        Warning = 3,
        Information = 4,
        Verbose = 5,
        BU = 0, // same as Undefined
    }
}
