/*
 * Combines stored alerts and chat connectivity into one system state snapshot, and raises
 * StateChanged when either source changes. Initialize must be called to subscribe to both sources;
 * before that, StateChanged never fires. The event carries no data, so subscribers call
 * GetSystemState again, which builds a new snapshot on each call.
 */
using EvroBex.Contracts.Desktop.Messages;
using EvroBex.Contracts.Desktop.Models;
using EvroBex.Svc.Services.Alerts;
using EvroBex.Svc.Services.Chat;
using System;

namespace EvroBex.Svc.Services.SystemState
{
    public class SystemStateService : ISystemStateService
    {
        private readonly IAlertStorage alertStorage;
        private readonly IChatChannel chatChannel;

        public SystemStateService(IAlertStorage alertStorage, IChatChannel chatChannel)
        {
            this.alertStorage = alertStorage;
            this.chatChannel = chatChannel;
        }

        public event EventHandler StateChanged;

        public void Initialize()
        {
            alertStorage.Updated += OnAnyStateChanged;
            chatChannel.ConnectionStateChanged += OnAnyStateChanged;
        }

        private void OnAnyStateChanged(object sender, EventArgs e)
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        public SystemStateResponse GetSystemState() => new()
        {
            State = new()
            {
                Alerts = alertStorage.GetAllAlerts(),
                IsChatConnected = chatChannel.IsConnected
            }
        };
    }
}
