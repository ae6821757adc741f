/*
 * Wraps an Autofac container so that callers can fetch every registered IResultConsumer for a
 * class type T as one sequence.
 */
using System.Collections;
using System.Collections.Generic;
using Autofac;

namespace EvroBex.Svc.Services.Infrastructure
{
    public class ConsumersResolver
    {
        private readonly IContainer container;

        public ConsumersResolver(IContainer container)
        {
            this.container = container;
        }

        /// <summary>
        /// Autofac's implicit IEnumerable support returns an empty sequence, not an error, when no
        /// consumer for T is registered.
        /// </summary>
        public IEnumerable<IResultConsumer<T>> Resolve<T>() where T : class
        {
            return this.container.Resolve<IEnumerable<IResultConsumer<T>>>();
        }
    }
}
