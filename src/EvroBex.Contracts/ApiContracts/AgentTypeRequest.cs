using System.Runtime.Serialization;

// ReSharper disable once IdentifierTypo
namespace EvroBex.Contracts.ApiContracts
{
    /// <summary>
    /// Every instance reports agent_type as "mac". The value comes from MacAgentType and has no
    /// setter.
    /// </summary>
    [DataContract]
    public class AgentTypeRequest
    {
        /// <summary>
        /// Agent type constant value, used to identify OSX agents/plugins.
        /// </summary>
        public const string MacAgentType = "mac";

        /// <summary>
        /// Hardcoded agent type, that tells the server that data comes from OSX agent
        /// </summary>
        [DataMember(Name = "agent_type")]
        public string AgentType => MacAgentType;
    }
}
