using System;
using System.Net.Http;
using System.Threading.Tasks;
using Flurl.Http;
using Serilog;
using Serilog.Events;

namespace EvroBex.Core.Tools
{
    public static class FlurlLoggerExtensions
    {
        /// <summary>
        ///     Log a failed HTTP call (server away, timeout, error status) as a warning, anything else as an error
        /// </summary>
        public static void FlurlAsWarningOtherwiseError(this ILogger logger, Exception e, string messageTemplate, params object[] args) =>
            logger.FlurlAsWarningOtherwise(LogEventLevel.Error, e, messageTemplate, args);

        public static void FlurlAsWarningOtherwise(this ILogger logger, LogEventLevel level, Exception e, string messageTemplate, params object[] args) =>
            logger.Write(e is FlurlHttpException or HttpRequestException or TaskCanceledException ? LogEventLevel.Warning : level, e, messageTemplate, args);
    }
}
