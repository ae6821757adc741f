namespace EvroBex.CLI.Services;

public interface IVersionService
{
    string GetApplicationVersion(bool verbose = false);
}
