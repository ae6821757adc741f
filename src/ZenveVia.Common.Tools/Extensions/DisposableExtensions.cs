/*
 * Each Using overload runs a delegate on a disposable and disposes it afterwards, even when the
 * delegate throws, so a resource can be used in a single expression. The overloads differ only in
 * whether the delegate returns a value and whether it is async.
 */
using System;
using System.Threading.Tasks;

namespace ZenveVia.Common.Tools.Extensions
{
    public static class DisposableExtensions
    {
        public static void Using<TDisposable>(this TDisposable disposable, Action<TDisposable> action) where TDisposable : IDisposable
        {
            using (disposable)
            {
                action(disposable);
            }
        }

        public static TResult Using<TDisposable, TResult>(this TDisposable disposable, Func<TDisposable, TResult> func) where TDisposable : IDisposable
        {
            using (disposable)
            {
                return func(disposable);
            }
        }

        /// <summary>
        /// Because the method awaits the task inside using, disposal waits until the returned task
        /// completes, not just until the delegate returns it.
        /// </summary>
        public static async Task Using<TDisposable>(this TDisposable disposable, Func<TDisposable, Task> action) where TDisposable : IDisposable
        {
            using (disposable)
            {
                await action(disposable);
            }
        }

        public static async Task<TResult> Using<TDisposable, TResult>(this TDisposable disposable, Func<TDisposable, Task<TResult>> func) where TDisposable : IDisposable
        {
            using (disposable)
            {
                return await func(disposable);
            }
        }
    }
}
