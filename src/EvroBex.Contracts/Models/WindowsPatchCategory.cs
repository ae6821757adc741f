/*
 * Bit flags over uint for update categories, so several can be combined and tested with masks or
 * HasFlag; for example, DefinitionUpdate | Driver is 2 | 4 = 6.
 */
using System;

namespace EvroBex.Contracts.Models
{
    [Flags]
    public enum WindowsPatchCategory : uint
    {
        None = 0,
        /// <summary>
        /// None is 0 and Unknown is bit 0 (1); they are different values.
        /// </summary>
        Unknown = 1,
        DefinitionUpdate = 1 << 1,
        Driver = 1 << 2,
        FeaturePack = 1 << 3,
        SecurityUpdate = 1 << 4,
        ServicePack = 1 << 5,
        Tool = 1 << 6,
        Update = 1 << 7,
        UpdateRollup = 1 << 8,
        CriticalUpdate = 1 << 9,
        Upgrades = 1 << 10,
        Windows10 = 1 << 11,
        Windows10LTSB = 1 << 12,
        WindowsDefender = 1 << 13,
        /// <summary>
        /// All is every bit set, 0xFFFFFFFF, so it also covers bits no member names.
        /// </summary>
        All = ~0u,
    }
}
