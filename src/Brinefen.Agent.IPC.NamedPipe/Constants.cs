namespace Brinefen.Agent.IPC.NamedPipe;

public class Constants
{
    public static readonly byte[] BrinefenMessageSignature = { 83, 89, 78, 67, 82, 79 }; // 6 bytes, as MessageHeader reads them
}
