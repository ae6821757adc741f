namespace Brinefen.Agent.IPC.NamedPipe;

public class Constants
{
    public static readonly byte[] BrinefenMessageSignature = "BRINEFEN"u8.ToArray();
}
