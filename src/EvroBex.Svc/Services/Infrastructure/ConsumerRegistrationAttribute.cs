/*
 * Attribute that carries a registration key fixed at construction, an optional generic Type, and a
 * lifetime that defaults to PerDependency.
 */
using System;

namespace EvroBex.Svc.Services.Infrastructure
{
    public class ConsumerRegistrationAttribute : Attribute
    {
        public ConsumerRegistrationAttribute(string key)
        {
            Key = key;
        }

        public string Key { get; }
        
        public Type GenericArgument { get; set; }
        
        public ConsumerRegistrationLifetime Lifetime { get; set; } = ConsumerRegistrationLifetime.PerDependency;
    }
}
