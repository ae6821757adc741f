/*
 * Adds Save to the config service contract for writable configs.
 */
namespace EvroBex.Contracts.Desktop.Config
{
    public interface IEditableConfigService : IConfigService
    {
        void Save();
    }
}
