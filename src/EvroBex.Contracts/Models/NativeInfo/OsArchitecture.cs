namespace EvroBex.Contracts.Models.NativeInfo
{
    public enum OsArchitecture
    {
        X86X64,
        ArmX64,

        // The names the callers use for the same two
        X86 = X86X64,
        Intel64 = X86X64,
        x86_64 = X86X64,
        ARM64 = ArmX64,
        ArmV8 = ArmX64,
        arm64 = ArmX64
    }
}
