/*
 * Reads applications.json from the host application folder and answers questions about the
 * applications it lists, grouped by category (agents, daemons, dump-logs, metrics, standalone, CPU
 * reporting). Every public call goes through GetApplicationContainer, so the file is read and
 * deserialized again on each call, and edits to it are seen without a restart. Failure handling
 * differs by method: GetAllKnownApplications lets exceptions propagate,
 * GetAllKnownApplicationNames turns them into an empty array, and the two array-returning methods
 * log the path and return null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvroBex.Contracts.Desktop;
using EvroBex.Core.Tools;
using Serilog;
using EvroBex.Host.Models;

namespace EvroBex.Host.Services
{
    public class ApplicationsProvider
    {
        private readonly string applicationJsonPath;
        private readonly IFileSystemTools fileSystemTools;
        private readonly ILogger logger;

        public ApplicationsProvider(ILogger logger, IEnvironment environment, IFileSystemTools fileSystemTools)
        {
            this.logger = logger;
            this.fileSystemTools = fileSystemTools;
            // The path is fixed at construction, so a later change to HostApplicationPath is not
            // picked up.
            this.applicationJsonPath = Path.Combine(environment.HostApplicationPath, "applications.json");
        }

        /// <summary>
        /// Get distinct names of all current applications.
        /// </summary>
        public async Task<string[]> GetAllKnownApplicationNames()
        {
            try
            {
                var applications = await GetAllKnownApplications();
                // Names are compared exactly, so an application listed under two categories (say
                // as agent and daemon) appears once, while names that differ only in case stay
                // separate.
                return applications.Select(p => p.Name).Distinct().ToArray();
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to read application.json from {path}", applicationJsonPath);
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Get all current applications with its parameters.
        /// </summary>
        public async Task<IEnumerable<Application>> GetAllKnownApplications()
        {
            var applicationContainer = await GetApplicationContainer();

            // A null section is treated as empty, so one missing category does not fail the whole
            // result; categories appear in this fixed order.
            return
                (applicationContainer.Agents ?? [])
                    .Concat(applicationContainer.Daemons ?? [])
                    .Concat(applicationContainer.DumpLogs ?? [])
                    .Concat(applicationContainer.SendMetrics ?? [])
                    .Concat(applicationContainer.StandAlone ?? [])
                    .Concat(applicationContainer.ReportCpuUsage ?? []);
        }

        /// <summary>
        /// Read application json and valid applications for the type
        /// </summary>
        /// <param name="type">Restart daemon or agent</param>
        /// <returns>Array of the application for type param</returns>
        public async Task<Application[]> GetApplicationsForType(ApplicationsType type)
        {
            try
            {
                var applicationContainer = await GetApplicationContainer();
                // Sections are returned as stored, without the null-to-empty step of
                // GetAllKnownApplications; any type not listed here throws, and the catch below
                // logs it and returns null.
                return type switch
                {
                    ApplicationsType.Agent => applicationContainer.Agents,
                    ApplicationsType.Daemon => applicationContainer.Daemons,
                    ApplicationsType.DumpLogs => applicationContainer.DumpLogs,
                    ApplicationsType.SendMetrics => applicationContainer.SendMetrics,
                    ApplicationsType.ReportCpuUsage => applicationContainer.ReportCpuUsage,
                    _ => throw new Exception($"invalid application type {type}")
                };
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to read application.json from {path}", applicationJsonPath);
                return null;
            }
        }

        /// <summary>
        /// Read application json and read standalone servers with parameters
        /// </summary>
        /// <returns>Array of the application</returns>
        public async Task<Application[]> GetStandaloneApplications()
        {
            try
            {
                var applicationContainer = await GetApplicationContainer();
                return applicationContainer.StandAlone;
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to read application.json from {path}", applicationJsonPath);
                return null;
            }
        }

        private async Task<ApplicationContainer> GetApplicationContainer()
        {
            return await fileSystemTools.ReadAllTextAsAsync<ApplicationContainer>(applicationJsonPath);
        }
    }
}
