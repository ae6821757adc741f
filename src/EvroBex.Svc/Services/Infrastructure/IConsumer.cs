using System.Threading.Tasks;

namespace EvroBex.Svc.Services.Infrastructure;

/// <summary>
///     A consumer found by <see cref="ConsumerContainer" /> (with a <see cref="ConsumerRegistrationAttribute" />)
/// </summary>
public interface IConsumer
{
}

public interface IResultConsumer<in TMessage> : IConsumer
{
    Task Consume(TMessage message);
}

public interface IResultConsumer<in TMessage, TResult> : IConsumer
{
    Task<TResult> Consume(TMessage message);
}
