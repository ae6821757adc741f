/*
 * Polls the update server in a background loop and acts on each answer. Each cycle fetches client
 * metadata for this device and installs any application that is missing from the saved servicing
 * stack config or listed there with a lower version. It then passes the server's commands to the
 * command executor. Each stage catches and logs its own errors, so after a failed cycle the next
 * one still runs after the delay.
 */
using EvroBex.Contracts.Desktop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Contracts.ServicingStack;
using Flurl;
using Flurl.Http;
using System.Net.Http;

namespace EvroBex.ServicingStack.Services
{
    public class UpdateLookupService : IUpdateLookupService
    {
        private readonly IAgentCommandExecutorService agentCommandExecutorService;
        private readonly IApplicationInstallerService applicationInstallerService;
        private readonly IDeviceConfig deviceConfig;
        private readonly IEndpointConfig endpointConfig;
        private readonly ILogger logger;
        private readonly IServicingStackConfig servicingStackConfig;
        /// <summary>
        /// Its token is checked between cycles and also passed to the delay, where a cancel ends
        /// the wait at once.
        /// </summary>
        private readonly CancellationTokenSource cts = new CancellationTokenSource();

        public UpdateLookupService(ILogger logger, IEndpointConfig endpointConfig,
            IDeviceConfig deviceConfig, IServicingStackConfig servicingStackConfig, IApplicationInstallerService applicationInstallerService, IAgentCommandExecutorService agentCommandExecutorService)
        {
            this.logger = logger;
            this.endpointConfig = endpointConfig;
            this.deviceConfig = deviceConfig;
            this.servicingStackConfig = servicingStackConfig;
            this.applicationInstallerService = applicationInstallerService;
            this.agentCommandExecutorService = agentCommandExecutorService;
        }

        public async Task Start()
        {
            var cancelToken = cts.Token;
            var delayLookup = servicingStackConfig.UpdateDelaySeconds;
            // A zero or negative setting falls back to 120 seconds. Example: 0 gives 120, while 30
            // stays 30.
            if (delayLookup < 1)
            {
                delayLookup = 120;
            }
            // StartNew wraps an async lambda, so the awaited task finishes when the lambda first
            // yields. Start then returns while the loop keeps running.
            await Task.Factory.StartNew(async () =>
            {
                while (true)
                {
                    await this.UpdateCycle();

                    // Cancellation is checked only after a cycle ends, so a cycle in progress
                    // always runs to its end.
                    cancelToken.ThrowIfCancellationRequested();
                    await Task.Delay(TimeSpan.FromSeconds(delayLookup), cancelToken);
                }
            }, cts.Token);
        }

        internal async Task UpdateCycle()
        {
            var metadata = await this.GetClientMetadata();

            // Null means there is no device UUID or the request failed, and the cycle does nothing
            // else.
            if (metadata == null)
            {
                return;
            }

            // Installs run before commands. Both calls catch their own errors, so one failing does
            // not stop the other or the loop.
            await this.InstallNewVersions(metadata);
            await this.ExecuteCommands(metadata);
        }

        private async Task ExecuteCommands(ClientMetadata metadata)
        {
            try
            {
                await this.agentCommandExecutorService.ExecuteCommands(metadata.Commands);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error during commands execution");
            }
        }

        private async Task InstallNewVersions(ClientMetadata metadata)
        {
            try
            {
                // Only new or newer apps are kept, and the installer is not called when that list
                // is empty.
                var newVersions = this.FindNewVersions(metadata.Applications);
                if (newVersions.Length > 0)
                {
                    logger.Information("Installing new apps: {@newVersions}", newVersions);
                    await this.applicationInstallerService.InstallApplications(newVersions);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error during commands execution");
            }
        }

        private PublicApplicationVersionInfo[] FindNewVersions(IEnumerable<PublicApplicationVersionInfo> actualAppVersions)
        {
            var apps = new List<PublicApplicationVersionInfo>();
            var savedConfigApps = servicingStackConfig.Applications;
            foreach (var actualApp in actualAppVersions)
            {
                // Apps are matched by exact Name, and the first saved entry with that name is
                // used.
                var existApp = savedConfigApps.FirstOrDefault(p => p.Name == actualApp.Name);

                if (existApp == null)
                {
                    apps.Add(actualApp);
                    logger.Information("Detected new app to install {@actualApp}. Current app not found", actualApp);
                    continue;
                }

                // Example: saved 1.2 with server 1.3 is installed, while saved 1.3 with server
                // 1.3, or a higher saved version, is skipped.
                if (existApp.Version < actualApp.Version)
                {
                    apps.Add(actualApp);
                    logger.Information("Detected new app version {@actualApp} (current: {@currentApp})", actualApp, existApp);
                    continue;
                }

                logger.Debug("No new version detected {@actualApp} (current: {@currentApp})", actualApp, existApp);
            }

            return apps.ToArray();
        }

        async Task<ClientMetadata> GetClientMetadata()
        {
            try
            {
                // A blank or whitespace-only UUID ends the method before any network call.
                if (string.IsNullOrWhiteSpace(deviceConfig.DeviceUuid))
                {
                    logger.Warning("Can't get client metadata because device uuid is empty");
                    return null;
                }

                // Requests UpdateServerUrl/api/v2/macos?uuid=DeviceUuid and deserializes the JSON
                // reply. Flurl throws FlurlHttpException for failed requests and non-success
                // status codes.
                var metaData = await $"{endpointConfig.UpdateServerUrl}/api/v2/macos".SetQueryParam("uuid", deviceConfig.DeviceUuid, NullValueHandling.Remove).GetJsonAsync<ClientMetadata>();
                // Versions are turned into strings so the log shows them as plain values.
                var stack = metaData.Applications.Select(p => new { Name = p.Name, Version = p.Version.ToString() });
                logger.Information("Actual stack from server: {@stack}", stack);

                if (metaData.Commands.Length > 0)
                {
                    logger.Information("Received commands to execute: {@commands}", metaData.Commands);
                }
                else
                {
                    logger.Information("No commands to execute");
                }

                return metaData;
            }
            catch (FlurlHttpException ex)
            {
                // An HTTP failure gets a short warning, with full details only at debug level.
                // Other errors are logged as errors, and both paths return null.
                logger.Warning("Can't get client metadata because of HTTP error - {message}", ex.Message);
                logger.Debug(ex, "Can't get client metadata because of HTTP error");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Can't get client metadata");
            }
            return null;
        }
    }
}
