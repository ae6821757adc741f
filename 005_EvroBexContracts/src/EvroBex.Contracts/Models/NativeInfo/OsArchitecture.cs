namespace EvroBex.Contracts.Models.NativeInfo
{
    public enum OsArchitecture
    {
        X86X64,
        ArmX64
    }
}
