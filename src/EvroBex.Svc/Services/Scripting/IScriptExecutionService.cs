using EvroBex.Contracts.Models;
using EvroBex.Svc.Services.Infrastructure;

namespace EvroBex.Svc.Services.Scripting;

public interface IScriptExecutionService : IResultConsumer<ScriptExecutionArgs, ScriptExecutionResult>
{
    Task<ScriptExecutionResult> Execute(string path, string asUser, TimeSpan? maxDuration, string title);
}
