/*
 * Writes lines of text to standard output for the CLI services.
 */
namespace EvroBex.CLI.Services;

public class ConsoleService : IConsoleService
{
    public void WriteLine(string value)
    {
        Console.WriteLine(value);
    }
}
