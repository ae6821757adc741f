/*
 * Extension helpers that run an action, function or task, catch any exception, log it as a warning
 * through Serilog's static Log and carry on; value-returning forms then give default(TResult). The
 * blocking forms for task-returning functions also log a warning on every call before waiting,
 * while the async forms await instead of blocking. The optional name is added to the log message
 * only when it is not empty.
 */
using System;
using System.Threading.Tasks;
using Serilog;

namespace EvroBex.Core.Tools
{
    public static class ActionExtensions
    {
        /// <summary>
        /// Invoke action without catch exception
        /// </summary>
        /// <param name="action">Action to invoke</param>
        /// <param name="name">logging additional tag</param>
        public static void SafeInvoke(this Action action, string name = "")
        {
            try
            {
                // A null action is a no-op; the other overloads have no such check, so a null
                // delegate throws inside the try and is logged like any other failure.
                if (action == null)
                    return;
                action();
            }
            catch (Exception e)
            {
                if (string.IsNullOrEmpty(name))
                    Log.Warning(e, "Failed to safe action invoke");
                else
                    Log.Warning(e, "Failed to safe action invoke [{name}]", name);
            }
        }
        
        /// <summary>
        /// Invoke function without catch exception and retrieve any result
        /// </summary>
        /// <param name="func">Function that returns you need</param>
        /// <param name="name">logging additional tag</param>
        public static TResult SafeInvoke<TResult>(this Func<TResult> func, string name = "")
        {
            try
            {
                return func();
            }
            catch (Exception e)
            {
                
                if (string.IsNullOrEmpty(name))
                    Log.Warning(e, "Failed to safe action invoke");
                else
                    Log.Warning(e, "Failed to safe action invoke [{name}]", name);

                // The caller cannot tell a failure from a real default result: for int it is 0,
                // for reference types null.
                return default(TResult);
            }
        }
        
        public static TResult SafeInvoke<TResult>(this Func<Task<TResult>> func, string name = "")
        {
            try
            {
                Log.Warning("You use not async version of SafeInvoke for async function. Use SafeInvokeAsync instead");
                var task = func();
                // Wait wraps a failure of the task in AggregateException, which is the exception
                // logged below.
                task.Wait();
                return task.Result;
            }
            catch (Exception e)
            {
                
                if (string.IsNullOrEmpty(name))
                    Log.Warning(e, "Failed to safe action invoke");
                else
                    Log.Warning(e, "Failed to safe action invoke [{name}]", name);

                return default(TResult);
            }
        }
        
        public static void SafeInvoke(this Func<Task> func, string name = "")
        {
            try
            {
                Log.Warning("You use not async version of SafeInvoke for async function. Use SafeInvokeAsync instead");
                // Blocks the calling thread until the task finishes.
                func().Wait();
            }
            catch (Exception e)
            {
                if (string.IsNullOrEmpty(name))
                    Log.Warning(e, "Failed to safe action invoke");
                else
                    Log.Warning(e, "Failed to safe action invoke [{name}]", name);
            }
        }
        
        /// <summary>
        /// Invoke action without catch exception
        /// </summary>
        /// <param name="func">Action to invoke</param>
        /// <param name="name">logging additional tag</param>
        public static async Task<TResult> SafeInvokeAsync<TResult>(this Func<Task<TResult>> func, string name = "", bool silent = false)
        {
            try
            {
                return await func();
            }
            catch (Exception e)
            {
                if (string.IsNullOrEmpty(name))
                {
                    // silent logs only e.Message, leaving out the exception object and its stack
                    // trace.
                    if (silent)
                        Log.Warning("Failed to safe action invoke: {message}", e.Message);
                    else
                        Log.Warning(e, "Failed to safe action invoke");
                }
                else
                {
                    if (silent)
                        Log.Warning("Failed to safe action invoke [{name}]: {message}", name, e.Message);
                    else
                        Log.Warning(e, "Failed to safe action invoke [{name}]", name);
                }

                // As in the synchronous form, failure yields default(TResult), e.g. null for
                // reference types.
                return default(TResult);
            }
        }

        public static async Task SafeInvokeAsync(this Func<Task> func, string name = "")
        {
            try
            {
                await func();
            }
            catch (Exception e)
            {
                
                if (string.IsNullOrEmpty(name))
                {
                    Log.Warning(e, "Failed to safe action invoke");
                    // Returns early so the unnamed message is not followed by the named one.
                    return;
                }
                    
                Log.Warning(e, "Failed to safe action invoke [{name}]", name);
            }
        }

        /// <summary>
        /// Wrapping the task in a lambda lets the awaited failure of an already-started task be
        /// caught and logged.
        /// </summary>
        public static Task SafeInvokeAsync(this Task task, string name = "") => SafeInvokeAsync(() => task, name);
    }
}
