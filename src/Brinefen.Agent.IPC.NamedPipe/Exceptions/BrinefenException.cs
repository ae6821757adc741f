/*
 * Base exception for this library's pipe and message errors, such as failed header checks.
 */
using System;

namespace Brinefen.Agent.IPC.NamedPipe.Exceptions;

public class BrinefenException : Exception
{
    public BrinefenException(string message) : base(message)
    {
    }

    public BrinefenException(string message, Exception inner) : base(message, inner)
    {
    }
}
