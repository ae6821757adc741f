/*
 * Scans an assembly for consumer types that carry a registration attribute and registers them with
 * Autofac. Each one is also recorded in a key-to-type map. Later calls resolve a consumer by key
 * from the built container. Registration must run against the builder before the container exists.
 * Container and Logger must be set before any resolve call. Keys must be unique, and a duplicate
 * throws during registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using Serilog;

namespace EvroBex.Svc.Services.Infrastructure;

public class ConsumerContainer : IConsumerResolver
{
    /// <summary>
    /// Assigned after the builder is built, since registration works on the builder instead.
    /// </summary>
    public IContainer Container { get; set; }

    public ILogger Logger { get; set; }

    private readonly Dictionary<string, Type> keyToTypeMap = new();

    public void RegisterAllConsumersFromAssembly(ContainerBuilder containerBuilder, Assembly assembly)
    {
        Type consumerType = typeof(IConsumer);
        foreach (var type in assembly.GetTypes()
                     .Where(p => p.GetInterfaces().Contains(consumerType))
                     .Where(p => p.GetCustomAttribute<ConsumerRegistrationAttribute>() != null)
                     .ToArray())
        {
            // Takes the first interface of the type that itself derives from the generic
            // IResultConsumer<,>; the type is registered as itself and as that interface.
            var interfaceType = type.GetInterfaces().FirstOrDefault(p => p.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IResultConsumer<,>)));
            containerBuilder.RegisterType(type).As(type).As(interfaceType);

            var attribute = type.GetCustomAttribute<ConsumerRegistrationAttribute>();
            // On a duplicate key, the exception names both types; consumers processed before it
            // are already added to the builder.
            if (keyToTypeMap.ContainsKey(attribute.Key))
            {
                throw new InvalidOperationException($"Can't register consumer with key {attribute.Key}. Try yo register {type}, already registered {keyToTypeMap[attribute.Key]}");
            }

            keyToTypeMap[attribute.Key] = type;
        }
    }

    /// <summary>
    /// Resolves every registration of IResultConsumer&lt;T&gt;; Autofac yields an empty sequence
    /// when there are none.
    /// </summary>
    public IEnumerable<IResultConsumer<T>> ResolveResultConsumers<T>() where T : class, new()
    {
        return Container.Resolve<IEnumerable<IResultConsumer<T>>>();
    }

    /// <summary>
    /// Returns null for an unknown key, for a type that does not implement the requested interface
    /// (the as cast fails), or when resolution throws, which is logged as a warning.
    /// </summary>
    public IResultConsumer<TMessage, TResult> ResolveResultConsumer<TMessage, TResult>(string key)
        where TMessage : class, new()
        where TResult : class, new()
    {
        try
        {
            if (!keyToTypeMap.ContainsKey(key))
            {
                return null;
            }
            return Container.Resolve(keyToTypeMap[key]) as IResultConsumer<TMessage, TResult>;
        }
        catch (Exception e)
        {
            Logger.Warning(e, "Failed to resolve consumer {consumerKey}", key);
        }

        return null;
    }

    /// <summary>
    /// Same lookup as above, for consumers with no result type.
    /// </summary>
    public IResultConsumer<TMessage> ResolveResultConsumer<TMessage>(string key) where TMessage : class, new()
    {
        try
        {
            if (!keyToTypeMap.ContainsKey(key))
            {
                return null;
            }
            return Container.Resolve(keyToTypeMap[key]) as IResultConsumer<TMessage>;
        }
        catch (Exception e)
        {
            Logger.Warning(e, "Failed to resolve consumer {consumerKey}", key);
        }

        return null;
    }
}
