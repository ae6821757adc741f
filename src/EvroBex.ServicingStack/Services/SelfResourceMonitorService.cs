/*
 * Watches for runaway processes every 20 seconds and kills them once a problem has lasted past a
 * fixed window. Initialize starts a never-ending loop that runs LoopIteration through
 * ActionExtensions.SafeInvoke and then waits. Each iteration runs the CPU and memory checks. It
 * then keeps, per check, the time the current unbroken run of bad results began. Once a run has
 * lasted more than 60 seconds, the reported processes are killed, each distinct Id once. The
 * timestamp and loopCount fields are touched only from that loop.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using EvroBex.Core.Services.ResourcesUsage;
using EvroBex.Core.Tools;

namespace EvroBex.ServicingStack.Services
{
    public class SelfResourceMonitorService
    {
        /// <summary>
        /// Together with IntervalSec this sets the persistence window of 3 × 20 = 60 seconds, which
        /// IsMaxIntervalPassed checks and the Fatal messages report.
        /// </summary>
        private const int IterationsInRowToReport = 3;
        private const int IntervalSec = 20;

        private const int MemoryLimitInBytes = 200 * 1024 * 1024;
        private readonly ILogger logger;

        private readonly IProcessTools processTools;
        private readonly IResourcesUsageService usageService;

        /// <summary>
        /// Start of the current unbroken run of bad checks; null means no run is in progress. It is
        /// cleared by a clean check, after a report and after any kill.
        /// </summary>
        private DateTime? firstCpuProblemOccurrence;
        private DateTime? firstMemoryProblemOccurrence;

        /// <summary>
        /// Only drives the heartbeat log on every tenth problem-free iteration.
        /// </summary>
        private int loopCount;

        public SelfResourceMonitorService(ILogger logger, IProcessTools processTools, IResourcesUsageService usageService)
        {
            this.logger = logger;
            this.processTools = processTools;
            this.usageService = usageService;
        }

        public void Initialize()
        {
            logger.Information("SelfResourceMonitor: Initialized");
            // Loop is async void, so the returned task completes at its first await rather than
            // when monitoring stops; each call starts another loop over the same fields.
            Task.Factory.StartNew(Loop);
        }

        private CpuConsumer[] CheckForCpuUsage()
        {
            try
            {
                // Integer division splits a 75% budget across cores, so 8 cores give 75 / 8 = 9.
                // With more than 75 cores the limit is 0 and every candidate passes the rate
                // filter.
                var limit = 75 / Environment.ProcessorCount;

                usageService.GetCpuLoad();

                // Only the top 100 consumers are examined, and a process is flagged only if it is
                // at or over the limit and its path ends with the given suffix; a null path never
                // matches.
                var result = usageService.GetTopCpuConsumers(100)
                                         .Where(p => p.CpuRate >= limit)
                                         .Where(p => p.Path?.EndsWith("syncroclr/dotnet") ?? false)
                                         .ToArray();

                if (result.Length > 0)
                    logger.Warning("SelfResourceMonitor: There are problems with CPU usage: {@usage}", result);

                return result;
            }
            catch (Exception e)
            {
                logger.Warning(e, "SelfResourceMonitor: Failed to check CPU usage");
                // A failed check yields null, which LoopIteration treats as no problem, so it also
                // clears the pending CPU timestamp.
                return null;
            }
        }

        private MemoryConsumer[] CheckForMemoryUsage()
        {
            return null;
        }

        private static bool IsMaxIntervalPassed(DateTime firstOccurrence)
        {
            // The comparison is strict, so with 20 s spacing a problem first seen at t=0 is
            // usually reported on the fourth consecutive bad iteration, just past 60 s.
            return (DateTime.Now - firstOccurrence).TotalSeconds > (IterationsInRowToReport * IntervalSec);
        }

        private async void Loop()
        {
            while (true)
            {
                // The delay follows the iteration, so iterations start 20 s plus the iteration's
                // own run time apart.
                ActionExtensions.SafeInvoke(LoopIteration, "Loop iteration for SelfResourceMonitorService");
                await Task.Delay(TimeSpan.FromSeconds(IntervalSec));
            }
        }

        private void LoopIteration()
        {
            loopCount++;

            var cpuUsage = CheckForCpuUsage();
            // Null and empty results both count as healthy.
            var hasCpuProblems = cpuUsage?.Any() ?? false;
            var memoryUsage = CheckForMemoryUsage();
            var hasMemoryProblems = memoryUsage?.Any() ?? false;
            var problemProcesses = new System.Collections.Generic.List<IResourceConsumer>();
            if (hasCpuProblems)
            {
                // Only the first bad iteration of a run sets the timestamp; later ones keep it so
                // the elapsed time accumulates.
                firstCpuProblemOccurrence = firstCpuProblemOccurrence ?? DateTime.Now;
                if (IsMaxIntervalPassed(firstCpuProblemOccurrence.Value))
                {
                    problemProcesses.AddRange(cpuUsage);
                    logger.Fatal("SelfResourceMonitor: There are problems with CPU usage during more than {interval} sec: {@usage}", IterationsInRowToReport * IntervalSec, cpuUsage);
                    firstCpuProblemOccurrence = null;
                }
            }
            else
                firstCpuProblemOccurrence = null;

            if (hasMemoryProblems)
            {
                firstMemoryProblemOccurrence = firstMemoryProblemOccurrence ?? DateTime.Now;
                if (IsMaxIntervalPassed(firstMemoryProblemOccurrence.Value))
                {
                    problemProcesses.AddRange(memoryUsage);
                    logger.Fatal("SelfResourceMonitor: There are problems with memory usage during more than {interval} sec: {@usage}", IterationsInRowToReport * IntervalSec,
                                 memoryUsage);
                    firstMemoryProblemOccurrence = null;
                }
            }
            else
                firstMemoryProblemOccurrence = null;

            if (problemProcesses.Any())
            {
                // A process reported by both checks appears twice in the list; grouping by Id
                // kills it once, using the first entry's name for the log.
                foreach (var process in problemProcesses.GroupBy(p => p.Id).Select(g => g.First()).ToList())
                {
                    var killResult = processTools.KillProcess(process.Id);
                    logger.Information("SelfResourceMonitor: Kill process [{id}]{name} result - {result}", process.Id, process.Name, killResult);
                }

                // Any kill restarts both windows, even a check that did not trigger this time.
                firstCpuProblemOccurrence = null;
                firstMemoryProblemOccurrence = null;
            }

            // With 20 s spacing this heartbeat appears about every 200 s while healthy, and only
            // when loopCount lands on a multiple of 10.
            if (!(hasCpuProblems || hasMemoryProblems) && loopCount % 10 == 0)
                logger.Information("SelfResourceMonitor: no problems with brinefen processes");
        }
    }
}
