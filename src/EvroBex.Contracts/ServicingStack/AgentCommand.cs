/*
 * Describes a command for an agent: an id, a type, a parameter string and when it was created and
 * received.
 */
using System;

namespace EvroBex.Contracts.ServicingStack
{
    public class AgentCommand
    {
        public string Id { get; set; }

        public AgentCommandType Type { get; set; }

        public string Parameters { get; set; }

        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Null until a receive time is recorded.
        /// </summary>
        public DateTime? ReceivedAt { get; set; }
    }
}
