/*
 * Declares TryNTimes, which takes a count, a delay, a bool-returning function and a name, and
 * yields a bool asynchronously.
 */
using System;
using System.Threading.Tasks;

namespace EvroBex.Core.Tools
{
    public interface ICommonTools
    {
        Task<bool> TryNTimes(int n, TimeSpan delay, Func<bool> func, string name);
    }
}
