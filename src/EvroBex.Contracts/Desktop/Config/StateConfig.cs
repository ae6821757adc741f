using EvroBex.Contracts.Desktop.Models;
using System;

namespace EvroBex.Contracts.Desktop.Config
{
    /// <summary>
    /// Represent persistent state for Brinefen
    /// </summary>
    public class StateConfig : IStateConfig
    {
        /// <summary>
        /// The last user that logged in to system
        /// </summary>
        public string LastUser { get; set; }

        /// <summary>
        /// Ignore version up to
        /// </summary>
        public Version IgnoreVersionUpTo { get; set; }

        /// <summary>
        /// <see cref="SplashtopState"/>
        /// </summary>
        public SplashtopState SplashtopState { get; set; }
    }
}
