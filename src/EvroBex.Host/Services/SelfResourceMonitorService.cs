using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvroBex.Contracts.Desktop;
using EvroBex.Core.Services.ResourcesUsage;
using EvroBex.Core.Tools;
using Serilog;

namespace EvroBex.Host.Services
{
	public class SelfResourceMonitorService : ISelfResourceMonitorService
	{
		private const int IntervalSec = 5;
		private const int IterationsInRowToReport = 12;
		
		private const int MemoryLimitInBytes = 1073741824; // 1GB
		
		private readonly IEnvironment environment;
		private readonly ILogger logger;
		private readonly IProcessTools processTools;
		private readonly IResourcesUsageService usageService;
		private DateTime? firstCpuProblemOccurrence;
		private DateTime? firstMemoryProblemOccurrence;
		private int loopCount = 0;
		private bool memoryProblemAlreadyReported;

		public SelfResourceMonitorService(ILogger logger, IProcessTools processTools, IResourcesUsageService usageService, IEnvironment environment)
		{
			this.logger = logger;
			this.processTools = processTools;
			this.usageService = usageService;
			this.environment = environment;
		}

		public void Initialize()
		{
			logger.Information("SelfResourceMonitor: Initialized");
			Task.Factory.StartNew(Loop);
		}

		private CpuConsumer[] CheckForCpuUsage()
		{
			// Cpu usage in cpu cores (e.g 3.14cores)
			// servers CPU usage can be 0.3, 1.2 or 2.76 cores;
			
			try
			{
				// update stat
				usageService.GetCpuLoad();	

				var result = usageService
					.GetTopCpuConsumers(0)
					.Where(IsOurProcess)
					.OrderBy(p => p.Path)
					.ToArray();
				
				// convert from limit 1 core (100%) to all cores (n * 100%)
				foreach (var r in result)
				{
					r.CpuRate *= Environment.ProcessorCount;
				}
				
				var output = string.Join("\n", result.Select(p => $"PID: {p.Id}, CPU: {p.CpuRate:F2}%, App: {ExtractAppFromProcessPath(p.Path)}"));
				
				// More than 75% of sinle core is a problem 
				if (result.Any(p => p.CpuRate > 75))
				{
					logger.Warning("SelfResourceMonitor: There are problems with CPU usage:\n{usage}", output);
				}
				// More than 37.5% of sinle core is CPU usage in danger area
				else if (result.Any(p => p.CpuRate > 37.5m))
				{
					logger.Information("SelfResourceMonitor: CPU usage is in danger ares:\n{usage}", output);
				}
				// Log it each 10 iterations
				else if (loopCount % 10 == 0)
				{
					logger.Information("CPU usage:\n{usage}", output);
				}
				//  log all usage to the bebug
				else
				{
					logger.Debug("CPU usage:\n{usage}", output);
				}

				return result
					.Where(p => p.CpuRate > 75)
					.ToArray();
			}
			catch (Exception e)
			{
				logger.Warning(e, "SelfResourceMonitor: Failed to check CPU usage");
				return null;
			}
		}
		
		private MemoryConsumer[] CheckForMemoryUsage()
		{
			try
			{
				var result = usageService
					.GetTopMemoryConsumers(0)
					.Where(IsOurProcess)
					.Where(p => p.MemoryInUse >= MemoryLimitInBytes)
					.ToArray();
				
				// Log it if there are something more than limit
				if (result.Length != 0)
				{
					logger.Warning("SelfResourceMonitor: There are problems with memory usage: {@usage}", result);	
				}

				return result;
			}
			catch (Exception e)
			{
				logger.Warning(e, "SelfResourceMonitor: Failed to check memory usage");
				return null;
			}
		}

		private void CheckIfMemoryUsageTooIntense(MemoryConsumer[] memoryCheckResult)
		{
			if (memoryProblemAlreadyReported)
			{
				return;
			}
			
			if (memoryCheckResult == null || !memoryCheckResult.Any())
			{
				firstMemoryProblemOccurrence = null;
			}
			else
			{
				firstMemoryProblemOccurrence ??= DateTime.Now;
				if (IsMaxIntervalPassed(firstMemoryProblemOccurrence.Value))
				{
					logger.Error(
						"SelfResourceMonitor: There are problems with memory usage during more than {interval} sec: {@usage}",
						MaxIntervalInSec, memoryCheckResult);
					
					// We need to log this error, but if we will do this more than one time, evrobex log will 
					// spam a lot - just one time. We can improve it one day :)
					memoryProblemAlreadyReported = true;
					
					firstMemoryProblemOccurrence = null;
				}
			}
		}

		internal static string ExtractAppFromProcessPath(string path)
		{
			return ExtractAppFromProcessPath(path, File.Exists);
		}

		// Unit tests friendly version
		internal static string ExtractAppFromProcessPath(string path, Func<string, bool> fileExists)
		{
			// For the native .net processes - return its name
			// path = /opt/brinefen-msp/agent/brinefen-msp-agent
			if (string.IsNullOrWhiteSpace(path))
			{
				return "Unknown";
			}
			
			// For the dotnet with managed dll - return dll name
			// path = /usr/share/dotnet/dotnet /opt/brinefen-msp/agent/brinefen-msp-agent.dll
			return ExtractExecutablePath(path, fileExists).Split("/").LastOrDefault(part => !string.IsNullOrEmpty(part)) // Last part = app name 
			       ?? "Unknown";
		}

		private static string ExtractExecutablePath(string commandLine, Func<string, bool> fileExists)
		{
			var args = commandLine.Split(' ');
			for (var i = 1; i < args.Length; i++)
			{
				var possiblePath = string.Join(" ", args.Take(i));
				if (fileExists(possiblePath))
				{
					// The runtime of a managed app: the app is the dll given to it
					return Path.GetFileName(possiblePath) == "dotnet" ? ExtractExecutablePath(string.Join(" ", args.Skip(i)), fileExists) : possiblePath;
				}
			}
			return commandLine;
		}
		
		private bool IsCpuUsageTooIntense(CpuConsumer[] cpuCheckResult)
		{
			if (cpuCheckResult == null || !cpuCheckResult.Any())
			{
				firstCpuProblemOccurrence = null;
				return false;
			}
			
			firstCpuProblemOccurrence ??= DateTime.Now;
			if (!IsMaxIntervalPassed(firstCpuProblemOccurrence.Value))
			{
				return false;
			}
			
			logger.Fatal("SelfResourceMonitor: There are problems with CPU usage during more than {interval} sec: {@usage}", MaxIntervalInSec, cpuCheckResult);
			firstCpuProblemOccurrence = null;
			return true;
		}

		private const int MaxIntervalInSec = IntervalSec * IterationsInRowToReport;
		private static bool IsMaxIntervalPassed(DateTime firstOccurrence)
		{
			return (DateTime.Now - firstOccurrence).TotalSeconds > MaxIntervalInSec;
		}

		private bool IsOurProcess(IResourceConsumer consumer)
		{
			return consumer.Path?.StartsWith(environment.BrinefenMspRootPath, StringComparison.Ordinal) ?? false;
		}

		private async void Loop()
		{
			while (true)
			{
				new Action(LoopIteration).SafeInvoke("Loop iteration for SelfResourceMonitorService");
				await Task.Delay(TimeSpan.FromSeconds(IntervalSec));
			}
		}
		
		private void LoopIteration()
		{
			++loopCount;
			
			var cpuCheckResult = CheckForCpuUsage();
			var memoryCheckResult = CheckForMemoryUsage();

			var itemsToKill = new List<IResourceConsumer>();
			if (IsCpuUsageTooIntense(cpuCheckResult))
			{
				itemsToKill.AddRange(cpuCheckResult);
			}

			CheckIfMemoryUsageTooIntense(memoryCheckResult);
			
			// If we have items to kill - kill it
			if (itemsToKill.Any())
			{
				// Remove duplications
				itemsToKill = itemsToKill
					.GroupBy(p => p.Id)
					.Select(g => g.First())
					.ToList();
				
				foreach (var item in itemsToKill)
				{
					// Kill out of limit process
					var isKilled = processTools.KillProcess(item.Id);
					logger.Information("SelfResourceMonitor: Kill process [{id}]{name} result - {result}", item.Id, item.Name, isKilled);
				}

				firstCpuProblemOccurrence = null;
			}

			// Reset logging counter if there is no problems
			var noCpuProblems = cpuCheckResult == null || !cpuCheckResult.Any();
			var noMemoryProblems = memoryCheckResult == null || !memoryCheckResult.Any();
			if (noCpuProblems && noMemoryProblems && loopCount % 10 == 0)
			{
				logger.Information("SelfResourceMonitor: no problems with brinefen processes");
			}
		}
	}
}
