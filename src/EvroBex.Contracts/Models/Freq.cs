/*
 * Schedule frequency, with Unknown at 0 as the value of anything unset.
 */
namespace EvroBex.Contracts.Models
{
    public enum Freq
    {
        Unknown,
        Daily,
        Weekly,
        Monthly,
    }
}
