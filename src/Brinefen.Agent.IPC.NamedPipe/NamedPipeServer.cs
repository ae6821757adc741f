/*
 * Server end of one pipe, created per user by MultiUserNamedPipeServer. Initialize prepares the
 * pipe's directory and creates a single-instance stream. It sets the pipe file's owner and mode,
 * then starts a background wait for one client followed by the read loop. After that client leaves
 * nothing waits again, so the Disconnected subscriber has to create a new server.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using EvroBex.Core.Tools;

namespace Brinefen.Agent.IPC.NamedPipe;

public class NamedPipeServer<TMessageType> : NamedPipeBase<TMessageType>, IDisposable where TMessageType : Enum
{
    private CancellationTokenSource _cancelSource;

    public NamedPipeServer(string name, ILogger logger, IMessageFactory messageFactory, IIpcSettings ipcSettings) : base(name, logger,
        messageFactory, ipcSettings)
    {
    }

    public int? OwnerId { get; set; }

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

            BeforePipeInitialization();

            // A maxNumberOfServerInstances of 1 allows only one instance of this pipe name at a
            // time.
            Pipe = new NamedPipeServerStream(FullPipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            AfterPipeInitialization();

            // Not awaited, so Initialize returns true as soon as the stream exists. Connection and
            // read errors surface later as log entries and Disconnected.
            WaitingForConnectionLoopAsync();
            logger.Information("Created named pipe server with name {name}", name);
            return true;
        }
        catch (Exception e)
        {
            logger.Warning(e, "Failed to initialize pipe server with name {name}", name);
            return false;
        }
    }

    protected override void BeforePipeInitialization()
    {
        // FullPipeName is treated as a filesystem path here: its directory is created if missing
        // and given the mode shown.
        Directory.CreateDirectory(Path.GetDirectoryName(FullPipeName)!);
        SetPermissions(Path.GetDirectoryName(FullPipeName), (UnixFileMode)0x3FF);
    }

    protected override void AfterPipeInitialization()
    {
        if (OwnerId != null)
        {
            // Runs the external chown with the numeric owner id and waits for it to exit before
            // the mode is set below.
            ActionExtensions.SafeInvoke(() => Process.Start("chown", [OwnerId.ToString(), FullPipeName])!.WaitForExit(), $"chown {OwnerId} {FullPipeName}");
        }

        // The mode depends only on whether an owner was assigned.
        SetPermissions(FullPipeName, OwnerId == null ? (UnixFileMode)0x1FF : (UnixFileMode)0x180);
    }

    private void SetPermissions(string path, UnixFileMode mode)
    {
        ActionExtensions.SafeInvoke(() => File.SetUnixFileMode(path, mode), $"chmod {Convert.ToString((int)mode, 8)} {path}");
    }

    public delegate NamedPipeServer<TMessageType> Factory(string name);

    public void Dispose()
    {
        _cancelSource?.Cancel();
        if (Pipe != null)
        {
            ActionExtensions.SafeInvoke(() =>
            {
                Pipe.Dispose();
                Pipe = null;
            });
        }

        _cancelSource?.Dispose();
        _cancelSource = null;
        GC.SuppressFinalize(this);
    }

    private async Task WaitingForConnectionLoopAsync()
    {
        try
        {
            if (_cancelSource == null)
            {
                _cancelSource = new CancellationTokenSource();
            }

            await (Pipe as NamedPipeServerStream).WaitForConnectionAsync(_cancelSource.Token).ConfigureAwait(false);
            logger.Debug("Client connected to {name} named server-side pipe", name);
            OnConnected();
            await ReadLoop(_cancelSource.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            logger.Debug("Shutting down named pipe {name}", name);
        }
        catch (Exception e)
        {
            logger.Warning(e, "Error during initialize reading loop from named-pipe {name}", name);
            // A failure while waiting for a client, such as the stream being disposed, raises
            // Disconnected so the owner can replace this server.
            OnDisconnected();
        }
    }
}
