/*
 * The smallest path contract, a single read-only settings path, which IEnvironment extends.
 */
namespace EvroBex.Contracts.Desktop
{
    public interface ISettingsPathEnvironment
    {
        string SettingsPath { get; }
    }
}
