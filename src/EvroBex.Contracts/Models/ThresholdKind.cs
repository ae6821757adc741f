/*
 * Chooses whether a threshold is a percentage or a GB amount; Percent is 0.
 */
namespace EvroBex.Contracts.Models
{
    public enum ThresholdKind
    {
        Percent,
        GB
    }
}
