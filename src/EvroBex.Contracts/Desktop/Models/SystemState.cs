/*
 * Snapshot that holds an array of AlertInfo entries and a chat-connected flag.
 */
using EvroBex.Contracts.Models;

namespace EvroBex.Contracts.Desktop.Models
{
    public class SystemState
    {
        public AlertInfo[] Alerts { get; set; }

        public bool IsChatConnected { get; set; }
    }
}
