/*
 * Implements the macOS hooks of TrayServiceBase: menu items and the status icon go through the
 * native library, while commands, script files and URIs are run as bash or open processes. An
 * extra hidden "Check privacy settings" item, added before the base class's hidden items, opens
 * the permissions dialog. Each callback handed to the native library is wrapped in a MenuAction
 * delegate that is also held in a field or list, keeping it reachable from managed code until the
 * menu is cleared or the icon action is replaced.
 */
using Serilog;
using EvroBex.Core.Services;
using EvroBex.UI.Branding;
using EvroBex.UI.Core;
using EvroBex.UI.Views;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace EvroBex.UI.Services
{
    public class MacosTrayService : TrayServiceBase
    {
        public MacosTrayService(ILogger logger,
            IBrandingContext brandingContext,
            ApplicationState applicationState,
            BrinefenMainServiceConnection brinefenMainServiceConnection,
            EnsurePermissionsAllowedViewModel.Factory ensurePermissionsAllowedViewModelFactory,
            IMacosNativeLib macosNativeLib)
            : base(logger, brandingContext, applicationState, brinefenMainServiceConnection)
        {
            this.logger = logger;
            this.ensurePermissionsAllowedViewModelFactory = ensurePermissionsAllowedViewModelFactory;
            this.macosNativeLib = macosNativeLib;
        }

        protected override async Task AddHiddenMenus()
        {
            // Added before the base class's own hidden items are added.
            AddMenuItem("Check privacy settings", GrantMacosPermissions, true);
            await base.AddHiddenMenus();
        }

        protected override void AddMenuItem(string title, Action cb, bool hidden = false)
        {
            // The null-conditional call makes a null callback produce a menu item that does
            // nothing.
            var menuAction = new IMacosNativeLib.MenuAction(() => cb?.Invoke());
            menuActions.Add(menuAction);
            macosNativeLib.AddMenuItem(title, menuAction, hidden);
        }

        protected override void ClearMenuItems()
        {
            macosNativeLib.ClearMenuItems();
            // The native menu is cleared first, then the held delegates are released.
            menuActions.Clear();
        }

        protected override void ExecuteScriptCommand(string command)
        {
            // Escape double quotes for bash
            var escaped = command.Replace("\"", "\\\"");

            var startInfo = new ProcessStartInfo()
            {
                FileName = "bash",
                Arguments = $"-c \"{escaped}\"",
                UseShellExecute = true
            };

            // Dispose only releases the Process object; it doesn't wait for or stop the started
            // process.
            Process.Start(startInfo)?.Dispose();
        }

        protected override void ExecuteScriptFile(string fileName, string args)
        {
            var startInfo = new ProcessStartInfo()
            {
                FileName = "bash",
                Arguments = $"\"{fileName}\" {args}",
                UseShellExecute = true
            };

            Process.Start(startInfo)?.Dispose();
        }

        protected override void OpenDefaultApplication(string uri)
            => Process.Start("open", $"\"{uri}\"")?.Dispose();

        protected override void RemoveStatusIcon()
        {
            macosNativeLib.RemoveStatusIcon();
        }

        protected override void SetStatusIcon(string label, byte[] imgBytes, Action? doubleClickAction)
        {
            IMacosNativeLib.MenuAction? action = null;

            // With no action, null is passed to the native side and statusIconAction keeps
            // whatever delegate it held before.
            if (doubleClickAction != null)
            {
                action = new IMacosNativeLib.MenuAction(() => doubleClickAction.Invoke());
                statusIconAction = action;
            }

            macosNativeLib.SetStatusIcon(label, imgBytes, action);
        }

        /// <summary>
        /// Runs as a menu callback; a new view model comes from the factory on each click.
        /// </summary>
        private async void GrantMacosPermissions()
        {
            var viewModel = ensurePermissionsAllowedViewModelFactory.Invoke();
            await viewModel.ShowDialog();
        }

        private readonly ILogger logger;
        private readonly EnsurePermissionsAllowedViewModel.Factory ensurePermissionsAllowedViewModelFactory;
        private readonly IMacosNativeLib macosNativeLib;
        private readonly List<IMacosNativeLib.MenuAction> menuActions = new();
        private IMacosNativeLib.MenuAction? statusIconAction;
    }
}
