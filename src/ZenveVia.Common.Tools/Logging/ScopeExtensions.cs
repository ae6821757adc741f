/*
 * Lets callers open a log scope as logger.Scope(...). Each overload forwards straight to the
 * matching LogScope.Push, so the scope is ambient rather than tied to the given logger.
 */
using System.Runtime.CompilerServices;

namespace ZenveVia.Common.Tools.Logging
{
    public static class LogScopeExtensions
    {
        public static LogScope Scope(this Serilog.ILogger logger, string context)
        {
            return LogScope.Push(context);
        }

        public static LogScope Scope(this Serilog.ILogger logger, string context, bool logEnterLeave)
        {
            return LogScope.Push(context, logEnterLeave);
        }

        public static LogScope Scope(this Serilog.ILogger logger, bool logEnterLeave = false, [CallerMemberName] string context = "")
        {
            return LogScope.Push(context, logEnterLeave);
        }
    }
}
