namespace Brinefen.Agent.IPC.NamedPipe;

public class IPCSettingsMac : IIpcSettings
{
    public string NamedPipeNameFormat => "/tmp/brinefen/{0}";
}
