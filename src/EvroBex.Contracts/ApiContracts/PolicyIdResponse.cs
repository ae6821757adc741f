/*
 * Holds one integer, policy_id, and nothing else.
 */
namespace EvroBex.Contracts.ApiContracts
{
    [System.Runtime.Serialization.DataContract]
    public class PolicyIdResponse
    {
        [System.Runtime.Serialization.DataMember(Name = "policy_id")]
        public int PolicyId { get; set; }
    }
}
