/*
 * Runs launchd-related commands before and after an application install on macOS. Pre-install
 * commands unload a daemon or agent plist if it exists under /Library. Post-install commands copy
 * a plist from the app's meta folder into /Library and then load and start it. Agent commands run
 * as the console user reported by a native library call. Each command's exceptions are logged and
 * swallowed, so one failing command never throws to the caller.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Serilog;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.ServicingStack;
using EvroBex.Core.Tools;

namespace EvroBex.ServicingStack.Services
{
    public class InstallCommandsService : IInstallCommandsService
    {
        /// <summary>
        /// P/Invoke into the native macOS library. GetCurrentUser wraps this call and turns any
        /// exception into null.
        /// </summary>
        [DllImport(DllName, EntryPoint = "GetCurrentUser")]
        private static extern string NativeGetCurrentUser();

        private const string DllName = "EvroBexMacosNative";

        private readonly ILogger logger;
        private readonly IProcessTools processTools;
        private readonly IFileSystemTools fileSystemTools;

        public InstallCommandsService(ILogger logger, IProcessTools processTools, IFileSystemTools fileSystemTools)
        {
            this.logger = logger;
            this.processTools = processTools;
            this.fileSystemTools = fileSystemTools;
        }

        /// <summary>
        /// Only StopDaemon and StopAgent are acted on. Any other command value skips the switch and
        /// is still logged as completed.
        /// </summary>
        public void InvokePreInstallCommand(InstallCommand command)
        {
            this.logger.Information("Begin invoke command {@command}", command);

            try
            {
                switch (command.Command)
                {
                    case InstallCommandEnum.StopDaemon:
                        this.StopDaemon(command);
                        break;
                    case InstallCommandEnum.StopAgent:
                        this.StopAgent(command);
                        break;
                }

                this.logger.Information("Command {@command} completed.", command);
            }
            catch (Exception e)
            {
                this.logger.Error(e, "failed to invoke command {@command}", command);
            }
        }

        /// <summary>
        /// Only InstallDaemon and InstallAgent are acted on, with appPath being the folder that
        /// holds the meta directory.
        /// </summary>
        public void InvokePostInstallCommand(string appPath, InstallCommand command)
        {
            this.logger.Information("Begin invoke command {@command}", command);

            try
            {
                switch (command.Command)
                {
                    case InstallCommandEnum.InstallDaemon:
                        this.InstallDaemon(appPath, command);
                        break;
                    case InstallCommandEnum.InstallAgent:
                        this.InstallAgent(appPath, command);
                        break;
                }

                this.logger.Information("Command {@command} completed.", command);
            }
            catch (Exception e)
            {
                this.logger.Error(e, "failed to invoke command {@command}", command);
            }
        }

        /// <summary>
        /// Returns early when the plist is absent, so stopping a daemon that was never installed is
        /// not an error. The unload runs with no working directory and no user argument.
        /// </summary>
        private void StopDaemon(InstallCommand command)
        {
            var targetPath = Path.Combine("/Library", "LaunchDaemons", command.Plist);
            if (!this.fileSystemTools.IsFileExists(targetPath))
            {
                this.logger.Information("Plist at {path} not exists. No need to stop", targetPath);
                return;
            }

            this.logger.Information("Stopping daemon/agent at {path}...", targetPath);
            var serviceOutput = this.processTools.CreateProcessAndGetOutput(
                $"launchctl unload {QuoteArgument(targetPath)}",
                null,
                null,
                false);

            this.logger.Information("Stopping output: {output}", serviceOutput);
        }

        /// <summary>
        /// Same as StopDaemon but for LaunchAgents, with the unload run under the user from
        /// GetCurrentUser, because agents belong to a user session.
        /// </summary>
        private void StopAgent(InstallCommand command)
        {
            var targetPath = Path.Combine("/Library", "LaunchAgents", command.Plist);

            if (!this.fileSystemTools.IsFileExists(targetPath))
            {
                this.logger.Information("Plist at {path} not exists. No need to stop", targetPath);
                return;
            }

            this.logger.Information("Stopping daemon/agent at {path}...", targetPath);
            var user = this.GetCurrentUser();
            var serviceOutput = this.processTools.CreateProcessAndGetOutput(
                $"launchctl unload {QuoteArgument(targetPath)}",
                null,
                user,
                false);

            this.logger.Information("Stopping output: {output}", serviceOutput);
        }

        /// <summary>
        /// The plist is copied with the overwrite flag before loading. The start label is the file
        /// name without its extension; for example "com.x.svc.plist" gives "com.x.svc". This only
        /// works if the plist's label matches its file name.
        /// </summary>
        private void InstallDaemon(string appPath, InstallCommand command)
        {
            var sourcePath = Path.Combine(appPath, "meta", command.Plist);
            var targetPath = Path.Combine("/Library", "LaunchDaemons", command.Plist);

            this.logger.Information("Installing plist from {from} to {targetPath}", sourcePath, targetPath);

            this.fileSystemTools.CopyFile(sourcePath, targetPath, true);

            var loadResult = this.processTools.CreateProcessAndGetOutput(
                $"launchctl load {QuoteArgument(targetPath)}",
                null,
                null,
                false);

            this.logger.Information("Load {plist} output: {output}", targetPath, loadResult);

            var startResult = this.processTools.CreateProcessAndGetOutput(
                $"launchctl start {QuoteArgument(Path.GetFileNameWithoutExtension(command.Plist))}",
                null,
                null,
                false);

            this.logger.Information("Start {plist} output: {output}", targetPath, startResult);
        }

        /// <summary>
        /// The plist is always copied. Load and start run only when a console user is found,
        /// because launchd loads /Library/LaunchAgents plists by itself when a user logs in.
        /// </summary>
        private void InstallAgent(string appPath, InstallCommand command)
        {
            var plistPath = Path.Combine(appPath, "meta", command.Plist);
            var targetPath = Path.Combine("/Library", "LaunchAgents", command.Plist);

            this.logger.Information(
                "Installing agent plist from {plist} to {targetPath}. app Path: {appPath}",
                plistPath,
                targetPath,
                appPath);

            this.fileSystemTools.CopyFile(plistPath, targetPath, true);

            this.logger.Information("plist copied from {sourcePath} to {targetPath}", plistPath, targetPath);

            var user = this.GetCurrentUser();
            if (!string.IsNullOrEmpty(user))
            {
                this.logger.Information("Logged in as " + user);
                var loadResult = this.processTools.CreateProcessAndGetOutput(
                    $"launchctl load {QuoteArgument(targetPath)}",
                    null,
                    user,
                    false);

                this.logger.Information("Load {plist} output: {output}", targetPath, loadResult);

                var startResult = this.processTools.CreateProcessAndGetOutput(
                    $"launchctl start {QuoteArgument(Path.GetFileNameWithoutExtension(command.Plist))}",
                    null,
                    user,
                    false);

                this.logger.Information("Start {plist} output: {output}", targetPath, startResult);
            }
            else
            {
                this.logger.Information(
                    "No user currently logged in. The agent will be run by system when a user will log in");
            }
        }

        /// <summary>
        /// Wraps the value in single quotes for the shell. Each embedded quote becomes '\'' (close,
        /// escaped quote, reopen), so a'b becomes 'a'\''b'. A null value becomes ''.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Replaces every %USERNAME% in the file with userName and writes it back. Read or write
        /// errors are logged, not thrown.
        /// </summary>
        private void ReplaceVariablesInFile(string filePath, string userName)
        {
            try
            {
                var data = this.fileSystemTools.ReadAllText(filePath);
                data = data.Replace("%USERNAME%", userName);
                this.fileSystemTools.WriteAllText(filePath, data);
                this.logger.Information("Replaced variables in file {file}", filePath);
            }
            catch (Exception e)
            {
                this.logger.Error(e, "Failed to replace variables in file {path}", filePath);
            }
        }

        /// <summary>
        /// Returns null when the native call throws, for example if the library cannot be loaded.
        /// InstallAgent treats null the same way as no logged-in user.
        /// </summary>
        private string GetCurrentUser()
        {
            try
            {
                return NativeGetCurrentUser();
            }
            catch (Exception e)
            {
                this.logger.Error(e, "can't get current user");
                return null;
            }
        }
    }
}
