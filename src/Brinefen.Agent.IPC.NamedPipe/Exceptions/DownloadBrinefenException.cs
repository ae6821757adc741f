/*
 * Exception type derived from BrinefenException, with message and inner-exception constructors.
 */
using System;

namespace Brinefen.Agent.IPC.NamedPipe.Exceptions;

public class DownloadBrinefenException : BrinefenException
{
    public DownloadBrinefenException(string message) : base(message)
    {
    }

    public DownloadBrinefenException(string message, Exception inner) : base(message, inner)
    {
    }
}
