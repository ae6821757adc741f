using System.Collections.Generic;

namespace EvroBex.LogDumper.Models;

public interface ILogDumperConfig
{
    int ChunkSizeForLogDump { get; }

    Dictionary<string, long> Offsets { get; }
}
