/*
 * Platforms start at 1, so a default 0 matches no member.
 */
namespace EvroBex.Contracts.ServicingStack
{
    public enum Platforms
    {
        Win = 1,
        Macos = 2,
        Linux = 3
    }
}
