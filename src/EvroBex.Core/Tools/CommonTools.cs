using System;
using System.Threading.Tasks;
using Serilog;

namespace EvroBex.Core.Tools
{
    public class CommonTools : ICommonTools
    {
        private readonly ILogger logger;

        public CommonTools(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        ///     Calls <paramref name="func" /> up to <paramref name="n" /> times, waiting <paramref name="delay" /> after a failure
        /// </summary>
        /// <returns>True as soon as the function returns true, false when every attempt failed</returns>
        public async Task<bool> TryNTimes(int n, TimeSpan delay, Func<bool> func, string name)
        {
            for (var attempt = 1; attempt <= n; attempt++)
            {
                try
                {
                    if (func())
                    {
                        return true;
                    }

                    logger.Warning("{name}: attempt {attempt} of {n} failed", name, attempt, n);
                }
                catch (Exception e)
                {
                    logger.Warning(e, "{name}: attempt {attempt} of {n} failed", name, attempt, n);
                }

                if (attempt < n)
                {
                    await Task.Delay(delay);
                }
            }

            logger.Error("{name}: all {n} attempts failed", name, n);
            return false;
        }
    }
}
