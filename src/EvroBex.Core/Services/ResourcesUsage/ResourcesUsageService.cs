/*
 * Measures CPU and memory load on macOS and lists the processes using the most of each. CPU
 * figures come from tick counters in IMacosNativeLib: each GetCpuLoad call compares them with the
 * previous call and also takes a per-process snapshot, so GetTopCpuConsumers reports usage between
 * the last two GetCpuLoad calls. Memory load comes from the native library too, while memory
 * rankings are parsed from top output, with full command lines taken from ps aux and cached for
 * one second. The constructor calls GetCpuLoad once so the first later call already has a
 * baseline.
 */
using System.Diagnostics;
using Serilog;
using EvroBex.Contracts.Models;
using EvroBex.Core.Tools;
using EvroBex.Contracts.Models.ResourcesUsage;

namespace EvroBex.Core.Services.ResourcesUsage;

public class ResourcesUsageService : IResourcesUsageService
{
    /// <summary>
    /// 10,000 ticks of 100 ns make one millisecond; used to turn Environment.TickCount milliseconds
    /// into ticks.
    /// </summary>
    private const long TicksInMs = 10 * 1000;

    /// <summary>
    /// How long the ps-derived path map is reused, in milliseconds.
    /// </summary>
    private const long PathsCacheMs = 1000;

    private readonly IMacosNativeLib _macosNativeLib;

    private readonly IProcessTools _processTools;

    private readonly Stopwatch _uptime = Stopwatch.StartNew();

    private Dictionary<int, string> _cachedPaths;

    /// <summary>
    /// The null check on _cachedPaths handles the first call, so this starting value never enters
    /// the age test.
    /// </summary>
    private long _cachedPathsAt = long.MinValue;

    private CpuUsage _prevCpuUsage;

    /// <summary>
    /// Both snapshots start empty, so GetTopCpuConsumers returns nothing until GetCpuLoad has
    /// refreshed them twice.
    /// </summary>
    private SystemCpuSnapshot _prevCpuSnapshot = new();

    private CpuUsage _lastCpuUsage;

    private SystemCpuSnapshot _lastCpuSnapshot = new();

    public ResourcesUsageService(IProcessTools processTools, IMacosNativeLib macosNativeLib)
    {
        _processTools = processTools;
        _macosNativeLib = macosNativeLib;
        GetCpuLoad();
    }

    public int GetCpuLoad()
    {
        var cpuUsage = _macosNativeLib.GetCpuUsage();

        // Equal totals mean the counters have not advanced; returning 0 avoids dividing by zero
        // and leaves the baseline and snapshots unchanged.
        if (cpuUsage.TotalTicks == _lastCpuUsage.TotalTicks)
        {
            return 0;
        }

        // Example: previous InUse 1000 of total 4000, now 1300 of 5000, gives 300 / 1000 * 100 =
        // 30; the decimal cast keeps the fraction before rounding.
        var result = (int) Math.Round(
            (decimal) (cpuUsage.InUseTicks - _lastCpuUsage.InUseTicks)
            / (cpuUsage.TotalTicks - _lastCpuUsage.TotalTicks)
            * 100);

        // The per-process snapshot advances only together with the counters, on calls that
        // produced a load figure.
        _prevCpuUsage = _lastCpuUsage;
        _lastCpuUsage = cpuUsage;
        UpdateCpuSnapshot();

        return result;
    }

    public IEnumerable<CpuConsumer> GetTopCpuConsumers(int count = 0)
    {
        // CpuRate is a process's tick delta divided by elapsed ticks times the processor count,
        // which scales the rate to all cores combined.
        var ticksPassed = (_lastCpuSnapshot.Ticks - _prevCpuSnapshot.Ticks) * Environment.ProcessorCount;
        if (ticksPassed == 0 || _lastCpuSnapshot.Processes.Count == 0)
        {
            return new List<CpuConsumer>();
        }

        // Only processes present in both snapshots are rated, as new ones have no baseline. The
        // query is deferred and runs when the caller enumerates it.
        IEnumerable<CpuConsumer> result = _lastCpuSnapshot.Processes
            .Where(p => _prevCpuSnapshot.Processes.ContainsKey(p.Key))
            .Select(p => new CpuConsumer
            {
                Id = p.Value.Id,
                Name = p.Value.Name,
                Path = p.Value.Path,
                CpuRate = (decimal) ((p.Value.TotalProcessorTicks - _prevCpuSnapshot.Processes.GetValueOrDefault(p.Key)?.TotalProcessorTicks) ?? 0) / ticksPassed
            })
            .OrderByDescending(p => p.CpuRate);

        // A count of zero or less returns every rated process.
        if (count > 0)
        {
            result = result.Take(count);
        }

        return result;
    }

    public int GetMemoryLoad()
    {
        var info = _macosNativeLib.GetMemoryUsage();
        if (info.TotalMemory == 0)
        {
            return 0;
        }

        // Example: 16 GB total with 4 GB free gives 12 / 16 * 100 = 75.
        return (int) Math.Round(((decimal) info.TotalMemory - info.FreeMemory) / info.TotalMemory * 100);
    }

    public IEnumerable<MemoryConsumer> GetTopMemoryConsumers(
        int count = 0)
    {
        // Names from top are replaced by full command lines from the cached ps map, falling back
        // to the top name when the id is absent.
        var consumers = GetProcessesAsMemoryConsumers(count);
        var paths = GetProcessesPaths();
        foreach (var consumer in consumers)
        {
            consumer.Path = paths.GetValueOrDefault(consumer.Id) ?? consumer.Name;
        }

        return consumers;
    }

    private List<MemoryConsumer> GetProcessesAsMemoryConsumers(
        int count)
    {
        // top takes one sample (-l 1), sorted by memory, printing only pid, command and mem; -n
        // limits the number of rows.
        var psCmd = "top -l 1 -o mem -stats pid,command,mem";
        if (count > 0)
        {
            psCmd += $" -n {count}";
        }

        var cmdResults = _processTools.CreateProcessAndGetOutput(psCmd).Split('\n');
        var result = new List<MemoryConsumer>();
        var listStarted = false;
        var listHeadersPassed = false;
        foreach (var line in cmdResults)
        {
            // Rows start after the first empty line of top output: that line and the column header
            // line after it are skipped, and every later line goes to the parser, which drops
            // anything it cannot parse.
            if (!listStarted)
            {
                listStarted = line == "";

                continue;
            }

            if (!listHeadersPassed)
            {
                listHeadersPassed = true;

                continue;
            }

            var consumer = ParseMemoryConsumerFromTopOutput(line);

            if (consumer != null)
            {
                result.Add(consumer);
            }
        }

        return result;
    }

    internal static MemoryConsumer? ParseMemoryConsumerFromTopOutput(string topOutputLine)
    {
        // Splitting on spaces and dropping blanks absorbs column padding; the first field is the
        // pid, the last is the memory, and everything in between is the command, rejoined with
        // single spaces.
        var parts = topOutputLine.Split(' ').Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
        if (parts.Length < 3)
        {
            return null;
        }

        var idString = parts[0];
        var memString = parts[^1];
        var name = string.Join(' ', parts[1..^1]);

        if (!int.TryParse(idString, out var id))
        {
            return null;
        }

        long memory;
        // Memory is a number with an optional unit letter; for example 45M gives 45 * 1024 * 1024
        // = 47185920 bytes.
        var memLastChar = memString[^1];
        if (char.IsDigit(memLastChar))
        {
            if (!long.TryParse(memString, out memory))
            {
                return null;
            }
        }
        else
        {
            if (!long.TryParse(memString[..^1], out memory))
            {
                return null;
            }

            // An unknown letter maps to 0 and a zero result is rejected, so such values and 0K are
            // both dropped; a suffix that still leaves non-digits already fails TryParse above.
            var modifier = memLastChar switch {
                'K' => 1024,
                'M' => 1024 * 1024,
                'G' => 1024 * 1024 * 1024,
                _ => 0
            };

            memory *= modifier;

            if (memory == 0)
            {
                return null;
            }
        }

        return new MemoryConsumer
        {
            Id = id,
            MemoryInUse = memory,
            Name = name
        };
    }

    private Dictionary<int, string> GetProcessesPaths()
    {
        var now = _uptime.ElapsedMilliseconds;
        // Reuses the map for one second of Stopwatch time, so a burst of calls runs ps only once.
        if (_cachedPaths != null && (now - _cachedPathsAt) < PathsCacheMs)
        {
            return _cachedPaths;
        }

        // Skip(1) drops the ps header line; rows that fail to parse come back with pid 0 and are
        // filtered out.
        var lines = _processTools.CreateProcessAndGetOutput("ps aux").Split("\n").Skip(1);
        var result = lines
            .Select(ParsePsOutput)
            .Where(p => p.Item1 != 0)
            .ToDictionary(
                p => p.Item1,
                p => p.Item2!);

        _cachedPaths = result;
        _cachedPathsAt = now;

        return result;
    }

    private static (int, string?) ParsePsOutput(string psRow)
    {
        if (string.IsNullOrWhiteSpace(psRow))
        {
            return (0, "");
        }

        var parts = psRow.Split(" ").Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
        // ps aux has ten columns before the command, so a row needs at least eleven fields; the
        // pid is the second field, and the command with its arguments is everything from the
        // eleventh on.
        if (parts.Length < 11)
        {
            return (0, "");
        }

        // A non-numeric pid leaves 0, which GetProcessesPaths discards.
        int.TryParse(parts[1], out var pid);
        var commandWithParameters = string.Join(" ", parts.Skip(10));

        return (pid, commandWithParameters);
    }

    private void UpdateCpuSnapshot()
    {
        // The previous snapshot shifts back before the new one is built.
        _prevCpuSnapshot = _lastCpuSnapshot;
        var processes = System.Diagnostics.Process.GetProcesses();
        try
        {
            var paths = GetProcessesPaths();

            // Each path comes from the ps map, or from the main module when ps has no entry; Ticks
            // converts Environment.TickCount milliseconds to 100-ns units.
            _lastCpuSnapshot = new SystemCpuSnapshot
            {
                Ticks = Environment.TickCount * TicksInMs,
                Processes = processes
                    .Select(p => new ProcessSnapshot
                    {
                        Id = p.Id,
                        Name = p.ProcessName,
                        Path = paths.GetValueOrDefault(p.Id) ?? SafeGetMainModuleFileName(p),
                        TotalProcessorTicks = _macosNativeLib.GetProcessTotalTicksById(p.Id)
                    })
                    .ToDictionary(p => p.Id, p => p)
            };
        }
        finally
        {
            // Process objects are disposed even if building the snapshot throws.
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }

    private static string? SafeGetMainModuleFileName(System.Diagnostics.Process process)
    {
        try
        {
            // Reading MainModule can throw for processes this one cannot inspect; returning null
            // then leaves the path unknown.
            return process.MainModule?.FileName;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
