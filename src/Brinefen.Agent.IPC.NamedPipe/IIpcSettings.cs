/*
 * Supplies the format string that NamedPipeBase fills with a pipe's name to get its full name.
 */
namespace Brinefen.Agent.IPC.NamedPipe;

public interface IIpcSettings
{
    string NamedPipeNameFormat { get; }
}
