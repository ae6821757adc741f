/*
 * Client end of a pipe. Initialize replaces any earlier stream with a new connection to the local
 * pipe, starts reading and marks the connection up. Dispose cancels the read loop and closes the
 * stream.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using Serilog;
using EvroBex.Core.Tools;

namespace Brinefen.Agent.IPC.NamedPipe;

public class NamedPipeClient<TType> : NamedPipeBase<TType>, IDisposable, INamedPipeClient<TType> where TType : Enum
{
    private CancellationTokenSource _cancelSource;

    public NamedPipeClient(string name, ILogger logger, IMessageFactory messageFactory, IIpcSettings ipcSettings) : base(name, logger, messageFactory, ipcSettings)
    {
    }

    public override bool Initialize()
    {
        try
        {
            if (Pipe != null)
            {
                ActionExtensions.SafeInvoke(() =>
                {
                    Pipe.Dispose();
                    Pipe = null;
                });
            }

            // Connect waits at most 1000 ms for the server; if none is listening, the exception is
            // caught below and Initialize returns false.
            Pipe = new NamedPipeClientStream(".", FullPipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            (Pipe as NamedPipeClientStream).Connect(1000);

            // The cancellation source survives reconnects and is only recreated after Dispose has
            // cleared it.
            if (_cancelSource == null)
            {
                _cancelSource = new CancellationTokenSource();
            }

            // Not awaited: the read loop keeps running after Initialize returns and reports its
            // own end through OnDisconnected.
            ReadLoop(_cancelSource.Token);
            OnConnected();

            logger.Information("Named pipe client {name} initialized.", name);

            return true;
        }
        catch (Exception e)
        {
            logger.Warning(e, "Can't connect to named pipe client {name}", name);
            return false;
        }
    }

    protected override void BeforePipeInitialization()
    {
    }

    protected override void AfterPipeInitialization()
    {
    }

    public delegate INamedPipeClient<TType> Factory(string name);

    public void Dispose()
    {
        _cancelSource?.Cancel();
        try
        {
            Pipe?.Dispose();
            Pipe = null;
        }
        catch (Exception e)
        {
            logger.Debug(e, "Error on dispose named pipe");
        }

        _cancelSource?.Dispose();
        _cancelSource = null;
        GC.SuppressFinalize(this);
    }
}
