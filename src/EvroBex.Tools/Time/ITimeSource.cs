using System;

namespace EvroBex.Tools.Time
{
    /// <summary>
    /// Provides the current time.
    /// </summary>
    public interface ITimeSource
    {
        /// <inheritdoc cref="DateTime.Now" />
        DateTime Now { get; }

        /// <inheritdoc cref="DateTime.UtcNow" />
        DateTime UtcNow { get; }
    }
}
