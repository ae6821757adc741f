/*
 * Holds a ticket's id, display number, subject, creation time, problem type and status as data
 * members.
 */
using System;

namespace EvroBex.Contracts.ApiContracts
{
    [System.Runtime.Serialization.DataContract]
    public class Ticket
    {
        /// <summary>
        /// ID ("id") and Number ("number") are separate integers; do not treat one as the other.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "id")]
        public int ID { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "number")]
        public int Number { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "subject")]
        public string Subject { get; set; }

        /// <summary>
        /// CreatedAt is a non-nullable DateTime, so a missing value leaves DateTime.MinValue.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "created_at")]
        public DateTime CreatedAt { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "problem_type")]
        public string ProblemType { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "status")]
        public string Status { get; set; }
    }
}
