namespace EvroBex.Svc.Services.ActionQueue;

public interface IActionQueueService
{
    /// <summary>
    ///     Polls the backend's action queue, runs what comes and reports its result with the next poll
    /// </summary>
    Task CheckActionQueue();
}
