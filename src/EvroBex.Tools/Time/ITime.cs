namespace EvroBex.Tools.Time
{
    /// <summary>
    /// Default abstraction around time, includes <see cref="ITimeSource"/>, <see cref="ITimerFactory"/>,
    /// and <see cref="ITimeDelay"/>.
    /// </summary>
    public interface ITime : ITimeSource, ITimerFactory, ITimeDelay
    {
    }
}
