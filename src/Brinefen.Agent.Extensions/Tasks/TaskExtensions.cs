using System;
using System.Threading.Tasks;

namespace Brinefen.Agent.Extensions.Tasks;

public static class TaskExtensions
{
    public static Task<T> TimeoutAfter<T>(this Task<T> task, TimeSpan timeout) => task.WaitAsync(timeout);
}
