/*
 * Lets one caller await a single reply with a timeout: Release stores the reply under the monitor
 * and pulses it, and WaitResponse returns the stored reply at once or after the pulse.
 */
using Brinefen.Agent.IPC.NamedPipe.Exceptions;
using System;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;
using EvroBex.Contracts;

namespace EvroBex.Core.Communication
{
    public class CommunicationMessageAwaiter<TMessageType> where TMessageType : Enum
    {
        private readonly Guid messageId;
        private readonly TimeSpan awaiterTimeout;
        private readonly AsyncMonitor locker = new AsyncMonitor();
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private MessageBase<TMessageType> Response;

        private readonly TimeSpan defaultAwaiterTimeout = TimeSpan.FromSeconds(10);

        public CommunicationMessageAwaiter(Guid messageId, TimeSpan? awaiterTimeout = null)
        {
            this.awaiterTimeout = awaiterTimeout ?? defaultAwaiterTimeout;
            this.messageId = messageId;
        }

        public async Task<MessageBase<TMessageType>> WaitResponse()
        {
            if (Response != null)
                return Response;
            
            using(await locker.EnterAsync())
            {
                // The timeout starts here, when waiting begins, not at construction; by default a
                // reply must arrive within 10 seconds of this point.
                cts.CancelAfter(awaiterTimeout);

                var ctx = cts.Token;
                try
                {
                    // Checked again under the lock so a Release that ran between the first check
                    // and entering the lock is not missed.
                    if (Response != null)
                        return Response;
                    await locker.WaitAsync(ctx);
                }
                catch (Exception)
                {
                    // Cancellation from the timeout, or any other failure while waiting, is
                    // reported as a timeout.
                    throw new BrinefenException($"Response timeout. Didn't receive from server message with id {messageId}");
                }

                return Response;
            }
        }

        public void Release(MessageBase<TMessageType> message)
        {
            using (locker.Enter())
            {
                Response = message;
                locker.Pulse();
            }
        }
    }
}
