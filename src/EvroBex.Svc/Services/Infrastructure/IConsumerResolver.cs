using System.Collections.Generic;

namespace EvroBex.Svc.Services.Infrastructure;

public interface IConsumerResolver
{
    IEnumerable<IResultConsumer<T>> ResolveResultConsumers<T>() where T : class, new();

    IResultConsumer<TMessage, TResult> ResolveResultConsumer<TMessage, TResult>(string key)
        where TMessage : class, new()
        where TResult : class, new();

    IResultConsumer<TMessage> ResolveResultConsumer<TMessage>(string key) where TMessage : class, new();
}
