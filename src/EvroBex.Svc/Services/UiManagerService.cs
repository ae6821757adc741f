/*
 * Concrete UI manager for the background service. It adds no behavior of its own and only passes
 * its dependencies to UiManagerServiceBase, together with the fixed name "svc".
 */
using System.Collections.Generic;
using ZenveVia.Common.Tools;
using Serilog;
using EvroBex.Contracts.Desktop.Config;
using EvroBex.Contracts.Desktop.Messages;
using EvroBex.Contracts.Desktop.Models;
using EvroBex.Contracts.ServicingStack;
using EvroBex.Core.Config;
using EvroBex.Core.DesktopMessaging;
using Brinefen.Agent.IPC.NamedPipe;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;
using EvroBex.Svc.Services.Chat;
using EvroBex.Svc.Services.SystemState;
using Brinefen.Core.Common.Platform;

namespace EvroBex.Svc.Services
{
    public class UiManagerService : UiManagerServiceBase
    {
        /// <summary>
        /// The base class appends "svc" to a fixed prefix to form the named pipe's name and uses it
        /// in log messages, so UI clients must connect using that name.
        /// </summary>
        public UiManagerService(
            ILogger logger, ISystemApi systemApi, IChatChannel chatChannel, IDeviceConfig deviceConfig,
            IProcessTools processTools,
            IFileSystemTools fileSystemTools, ISystemStateService systemStateService,
            IInstanceSummaryService instanceSummary, IEnumerable<IDesktopMessageHandler> desktopMessageHandlers,
            IStateConfigService stateConfigService,
            NamedPipeServer<DesktopMessageTypes>.Factory pipeServerFactory
        )
            : base("svc", logger, systemApi, chatChannel, deviceConfig, processTools, fileSystemTools, systemStateService,
                instanceSummary, desktopMessageHandlers, stateConfigService, pipeServerFactory)
        {
        }
    }
}
