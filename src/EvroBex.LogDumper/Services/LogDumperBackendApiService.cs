/*
 * Posts one chunk of log text as JSON to the configured log-dumper URL. The post is tagged with
 * the device UUID, the file name and the chunk's time range, and a failed post is retried after a
 * pause that doubles each time.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Brinefen.Agent.IPC.NamedPipe.Exceptions;
using Flurl.Http;
using Serilog;
using EvroBex.Contracts.ApiContracts;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Tools;

namespace EvroBex.LogDumper.Services
{
    public class LogDumperBackendApiService : ILogDumperBackendApiService
    {
        public LogDumperBackendApiService(ILogger logger, IDeviceConfig deviceConfig, IEndpointConfig endpointConfig)
        {
            this.logger = logger;
            this.deviceConfig = deviceConfig;
            this.endpointConfig = endpointConfig;
        }

        public async Task SendLogDump(DateTime timestamp, string filename, string logContent, DateTime? start = default, DateTime? end = default)
        {
            logger.Debug(
                "Sending log dump to server: {filename} for {timestamp} of {length} bytes length...",
                filename,
                timestamp,
                logContent.Length
            );

            var device = deviceConfig.DeviceUuid;

            // An unregistered device fails before any network call. LogDumperService handles this
            // like a failed send and keeps its offset, so the chunk goes out on a later run.
            if (string.IsNullOrEmpty(device))
            {
                throw new BrinefenException(
                    "Can't dump logs because device is not registered yet"
                );
            }

            // Times use a 12-hour pattern with the current culture's AM/PM designator, so 14:05:09
            // becomes 02:05:09 PM. Start and end stay null when not given.
            var payload = new LogDumpRequest
            {
                Uuid = device,
                File = filename,
                LogContent = logContent,
                Timestamp = timestamp.ToString("MM_dd_yyyy hh:mm:ss tt"),
                StartTimestamp = start?.ToString("MM_dd_yyyy hh:mm:ss tt"),
                EndTimestamp = end?.ToString("MM_dd_yyyy hh:mm:ss tt")
            };

            // At most three attempts. The first failure leaves 2 retries and waits 10 s, the
            // second leaves 1 and waits 20 s, and the third reaches 0 and rethrows the last
            // exception.
            var retries = 3;
            var delay = TimeSpan.FromSeconds(10);

            while (true)
            {
                try
                {
                    // With CancellationToken.None the post cannot be cancelled from outside, and
                    // ResponseHeadersRead completes once the headers arrive. By default Flurl
                    // throws on a non-success status, which counts as a failed attempt.
                    await endpointConfig.LogDumperUrl.PostJsonAsync(payload, CancellationToken.None, HttpCompletionOption.ResponseHeadersRead);

                    Log.Debug(
                        "LogDump {filename} for {timestamp} successfully sent to server",
                        filename,
                        timestamp
                    );

                    break;
                }
                catch (Exception e)
                {
                    retries--;

                    logger.Warning(
                        e,
                        "Can't dump log {filename} for {timestamp}, {retries} retries left",
                        filename,
                        timestamp,
                        retries
                    );

                    if (retries == 0)
                    {
                        throw;
                    }

                    await Task.Delay(delay);
                    delay = delay.Multiply(2);
                }
            }
        }

        private readonly IEndpointConfig endpointConfig;
        private readonly IDeviceConfig deviceConfig;
        private readonly ILogger logger;
    }
}
