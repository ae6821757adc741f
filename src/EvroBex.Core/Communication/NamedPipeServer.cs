/*
 * Server end of the named-pipe connection: Initialize prepares a shared folder, creates a
 * single-instance asynchronous byte-mode pipe in it, restricts the pipe file to its owner with
 * chmod and starts waiting for a client in the background. Once a client connects, Connected is
 * raised and the inherited ReadLoop takes over. File permissions are set by running chmod as a
 * process through processTools.
 */
using EvroBex.Core.Tools;
using System;
using System.IO.Pipes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Serilog;
using Serilog.Events;

namespace EvroBex.Core.Communication
{
    public class NamedPipeServer<TMessageType> : NamedPipeBase<TMessageType>, IDisposable where TMessageType : Enum
    {
        /// <summary>
        /// chmod runs as a command line built by concatenation, so paths are limited to letters,
        /// digits and _ . / -; a pipe name containing a space, for example, skips chmod with a
        /// warning.
        /// </summary>
        private static readonly Regex SafePathPattern = new Regex("^[A-Za-z0-9_./-]+$");

        private readonly IFileSystemTools fileSystem;
        private readonly IProcessTools processTools;
        private readonly string pipeFolderPath = "/tmp/brinefen/";

        public NamedPipeServer(string name, ILogger logger, IMessageFactory messageFactory, IFileSystemTools fileSystem, IProcessTools processTools)
            : base(name, logger, messageFactory)
        {
            this.fileSystem = fileSystem;
            this.processTools = processTools;
        }

        /// <summary>
        /// Builds a server given just a pipe name.
        /// </summary>
        public delegate NamedPipeServer<TMessageType> Factory(string name);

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

                InitializeBrinefenPipeLocation();

                var pipeName = pipeFolderPath + name;
                
                // A maxNumberOfServerInstances of 1 allows only one open server instance for this
                // name.
                pipe = new NamedPipeServerStream(pipeName
                    , PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // Mode 600 leaves read and write only for the owning user.
                ChmodToPath(pipeName, "600");
             
                Task.Factory.StartNew(WaitingForConnectionLoop);
                logger.Information("Created named pipe server with name {name}", name);
                return true;
            }
            catch (Exception)
            {
                logger.Warning("Failed to initialize pipe server");
                return false;
            }
        }
        
        public void Dispose()
        {
            if (pipe != null)
                ActionExtensions.SafeInvoke(() =>
                {
                    pipe.Dispose();
                    pipe = null;
                });
        }

        private async void WaitingForConnectionLoop()
        {
            try
            {
                await (pipe as NamedPipeServerStream).WaitForConnectionAsync();
                logger.Debug("Client connected to {name} named server-side pipe.", name);
                OnConnected();
                // ReadLoop is async void and handles its own errors, so this call returns at its
                // first await and read failures never reach the catch below.
                ReadLoop();
            }
            catch (Exception e)
            {
                logger.Warning(e, "Error during initialize reading loop from named-pipe {name}.", name);
                OnDisconnected();
            }
        }

        private void InitializeBrinefenPipeLocation()
        {
            try
            {
                fileSystem.CreateDirectoryIfNotExist(pipeFolderPath);
                // Mode 1777 makes the folder writable by all users, with the sticky bit limiting
                // deletion of entries to their owners.
                ChmodToPath(pipeFolderPath, "1777");
            }
            catch (Exception e)
            {
                // Logged and swallowed so Initialize still goes on to create the pipe.
                logger.Information(e, "Failed to create brinefen pipe directory");
            }
        }

        private void ChmodToPath(string path, string rights)
        {
            if (!SafePathPattern.IsMatch(path))
            {
                logger.Warning("Skipped chmod for unsafe path {path}", path);
                return;
            }

            var chmodCommand = "chmod " + rights + " " + path;
            var chmodOutput = processTools.CreateProcessAndGetOutput(chmodCommand, null, null, false);
            logger.Information("Output for {cmd}: {output}", chmodCommand, chmodOutput);
        }
    }
}
