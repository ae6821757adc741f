/*
 * Thrown by CommunicationMessageAwaiter.WaitResponse when no reply with the awaited message id
 * arrives in time.
 */
using System;

namespace Brinefen.Agent.IPC.NamedPipe.Exceptions;

public class NamedPipeResponseTimeoutException : BrinefenException
{
    public NamedPipeResponseTimeoutException(string message) : base(message)
    {
    }

    public NamedPipeResponseTimeoutException(string message, Exception inner) : base(message, inner)
    {
    }
}
