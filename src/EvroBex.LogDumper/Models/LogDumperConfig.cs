using System.Collections.Generic;

namespace EvroBex.LogDumper.Models;

/// <summary>
/// Log dumper configuration
/// </summary>
public class LogDumperConfig
{
    /// <summary>
    /// Maximum count of characters read from a log file and sent at once
    /// </summary>
    public int ChunkSizeForLogDump { get; set; }

    /// <summary>
    /// Byte offset up to which each log file (by full path) was already sent
    /// </summary>
    public Dictionary<string, long> Offsets { get; set; } = new();
}
