/*
 * Runs a window that asks the user to grant screen-recording permission and reports the user's
 * choice as an EnsureScreenRecordAllowedResult. ShowDialog creates the window on the UI thread,
 * with this object as its data context, and creates a fresh completion source. Opening the window
 * starts a background loop that polls the permissions service, which keeps
 * IsScreenshotRecordingAllowed current. The Ok and Skip commands and the window's Closing handler
 * complete that source, and a later call to Ensure returns the stored result.
 */
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Nito.AsyncEx;
using ReactiveUI;
using EvroBex.Contracts.Desktop.Messages;
using EvroBex.Core.Services;
using EvroBex.UI.Services.Permissions;
using EvroBex.UI.ViewModels;
using System.Windows.Input;

namespace EvroBex.UI.Views
{
    public class EnsurePermissionsAllowedViewModel : ViewModelBase
    {
        public delegate EnsurePermissionsAllowedViewModel Factory();

        /// <summary>
        /// Uses a logger that discards output, so the instance can back a design-time preview
        /// without a configured logging pipeline.
        /// </summary>
        public static readonly EnsurePermissionsAllowedViewModel DesignInstance = new(Serilog.Core.Logger.None, MacosPermissionsService.Default);

        private readonly ILogger _logger;
        private readonly IMacosPermissionsService _permissions;
        private bool _isScreenshotRecordingAllowed;
        /// <summary>
        /// Replaced on each ShowDialog; set by Ok, Skip or window closing, and read by Ensure.
        /// </summary>
        private TaskCompletionSource<EnsureScreenRecordAllowedResult> _tcs;
        private Window _window;
        /// <summary>
        /// Owns the current polling loop; OnOpened replaces it and OnClosing cancels it.
        /// </summary>
        private CancellationTokenSource _checkPermissionsCts = new();

        /// <summary>
        /// Serialises ShowDialog so concurrent callers cannot create two windows.
        /// </summary>
        private readonly AsyncLock _windowLock = new();

        public EnsurePermissionsAllowedViewModel(ILogger logger, IMacosPermissionsService permissions)
        {
            _logger = logger;
            _permissions = permissions;
        }

        public string Error { get; set; }

        public bool IsScreenshotRecordingAllowed
        {
            get => _isScreenshotRecordingAllowed;
            set
            {
                _isScreenshotRecordingAllowed = value;
                this.RaisePropertyChanged(nameof(IsScreenshotRecordingAllowed));
            }
        }

        public ICommand RequestScreenRecordingPermissions => ReactiveCommand.CreateFromTask(() =>
        {
            _permissions.RequestScreenPermissions();
            return Task.CompletedTask;
        });

        public ICommand Ok => ReactiveCommand.CreateFromTask(async () =>
        {
            // Rechecks the grant at click time instead of trusting the polled flag, which can be
            // up to five seconds stale.
            if (!await _permissions.IsScreenRecordingGranted())
            {
                Error = "Screen Recording permissions have not been provided yet.";
                this.RaisePropertyChanged(nameof(Error));
                return Task.CompletedTask;
            }

            _tcs.SetResult(EnsureScreenRecordAllowedResult.Yes);
            _window.Close();

            return Task.CompletedTask;
        });

        public ICommand Skip => ReactiveCommand.CreateFromTask(() =>
        {
            _tcs.SetResult(EnsureScreenRecordAllowedResult.Skip);
            _window.Close();

            return Task.CompletedTask;
        });


        /// <summary>
        /// Returns a result only once an earlier dialog has completed; otherwise it opens the
        /// dialog and returns Failed immediately, and the user's later choice is kept for the next
        /// call.
        /// </summary>
        public async Task<EnsureScreenRecordAllowedResult> Ensure()
        {
            if (_tcs != null && _tcs.Task.IsCompleted)
            {
                return _tcs.Task.Result;
            }

            await ShowDialog();

            return EnsureScreenRecordAllowedResult.Failed;
        }

        public async Task ShowDialog()
        {
            // The unlocked check is a fast path; the same check repeats under the lock because
            // another caller may have created the window while this one waited.
            if (_window != null)
            {
                return;
            }

            using var @lock = await _windowLock.LockAsync();

            if (_window != null)
            {
                return;
            }

            // Window creation and event wiring must happen on the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _tcs = new TaskCompletionSource<EnsureScreenRecordAllowedResult>();
                _window = new EnsureScreenRecordingAllowedView()
                {
                    DataContext = this
                };

                _window.Closing += OnClosing;
                _window.Opened += OnOpened;
                _window.Show();
                _window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                _window.Topmost = true;
            });
        }

        private async Task CheckLoopPermissions(CancellationToken token)
        {
            try
            {
                while (true)
                {
                    var screenshotRecordingAllowed = await _permissions.IsScreenRecordingGranted();
                    await Dispatcher.UIThread.InvokeAsync(() => { IsScreenshotRecordingAllowed = screenshotRecordingAllowed; });
                    // Polls every five seconds; cancelling the token makes this delay throw
                    // TaskCanceledException, which ends the loop quietly.
                    await Task.Delay(TimeSpan.FromSeconds(5), token);
                    token.ThrowIfCancellationRequested();
                }
            }
            catch (TaskCanceledException)
            {
                // ignored
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Failed to check permissions");
            }
        }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _checkPermissionsCts?.Cancel();
            // TrySetResult keeps any result already set by Ok or Skip, so only a plain window
            // close counts as Skip.
            _tcs.TrySetResult(EnsureScreenRecordAllowedResult.Skip);
            // Clearing the field lets the next ShowDialog call create a new window.
            _window = null;
        }


        private void OnOpened(object sender, EventArgs e)
        {
            // Stops any loop left from an earlier opening, so only one poller runs at a time.
            _checkPermissionsCts?.Cancel();
            _checkPermissionsCts = new CancellationTokenSource();

            Task.Factory.StartNew(async () => { await CheckLoopPermissions(_checkPermissionsCts.Token); }, _checkPermissionsCts.Token);
        }
    }
}
