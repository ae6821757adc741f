/*
 * Waits for the reply to one sent envelope, identified by its ref. Resolve completes the wait with
 * the reply envelope. WaitReply gives up after 10 seconds.
 */
using System;
using System.Threading.Tasks;

namespace EvroBex.Svc.Services.Phoenix
{
    public class PhoenixReplyHandler : IPhoenixReplyHandler
    {
	    private readonly string refId;
	    
	    private TaskCompletionSource<PhoenixEnvelope> tcs = new ();

	    public PhoenixReplyHandler(string refId)
	    {
		    this.refId = refId;
	    }

	    /// <summary>
	    /// SetResult throws if it is called a second time. The receive loop removes the handler
	    /// before resolving it, so a ref resolves only once there.
	    /// </summary>
	    public void Resolve(PhoenixEnvelope envelope)
	    {
		    tcs.SetResult(envelope);
	    }

	    public async Task<PhoenixEnvelope> WaitReply(System.Threading.CancellationToken ct = default)
	    {
		    var messageTask = tcs.Task;
		    var timeoutTask = Task.Delay(TimeSpan.FromSeconds(10), ct);

		    await Task.WhenAny(messageTask, timeoutTask);
		    
		    // A cancelled token completes the delay early without throwing, so cancellation also
		    // ends here as a TimeoutException unless the reply has already arrived.
		    if (!messageTask.IsCompleted)
		    {
			    throw new TimeoutException("Missed reply for refId " + refId);
		    }
		    
		    return messageTask.Result;
	    }
    }
}
