namespace EvroBex.CLI.Services;

public interface IConsoleService
{
    void WriteLine(string value);
}
