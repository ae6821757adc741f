namespace EvroBex.Contracts.Models;

public class ScriptExecutionResult
{
    public string Output { get; set; }
    public int ExitCode { get; set; }
    public TimeSpan Duration { get; set; }
}
