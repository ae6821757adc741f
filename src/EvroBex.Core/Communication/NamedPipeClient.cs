/*
 * Client end of the named-pipe connection: Initialize drops any previous pipe, connects to the
 * pipe named name under a fixed folder, starts the inherited read loop on the thread pool and
 * raises Connected, returning false instead of throwing on failure.
 */
using System;
using System.IO.Pipes;
using System.Threading.Tasks;
using Serilog;
using Serilog.Events;
using EvroBex.Core.Tools;

namespace EvroBex.Core.Communication
{
    public class NamedPipeClient<TType> : NamedPipeBase<TType> where TType : Enum
    {
        private readonly string pipeFolderPath = "/tmp/brinefen/";
        public NamedPipeClient(string name, ILogger logger, IMessageFactory messageFactory)
            : base(name, logger, messageFactory)
        {
        }


        public override bool Initialize()
        {
            try
            {
                if (pipe != null)
                    ActionExtensions.SafeInvoke(() =>
                    {
                        pipe.Dispose();
                        pipe = null;
                    });

                pipe = new NamedPipeClientStream(".", pipeFolderPath + name, PipeDirection.InOut, PipeOptions.Asynchronous);
                var client = pipe as NamedPipeClientStream;
                // Waits at most 1000 milliseconds; if no server is listening Connect throws, so
                // Initialize logs and returns false.
                client.Connect(1000);
                // ReadLoop is async void, so the started task finishes at its first await while
                // the loop keeps running on its own.
                Task.Factory.StartNew(ReadLoop);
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

        public void Dispose()
        {
            try
            {
                pipe.Dispose();
                pipe = null;
            }
            catch (Exception e)
            {
                logger.Debug(e, "Error on dispose named pipe");
            }
        }
    }
}
