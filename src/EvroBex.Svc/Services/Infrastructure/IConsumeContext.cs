using System.Threading.Tasks;

namespace EvroBex.Svc.Services.Infrastructure;

/// <summary>
///     A message given to a consumer, and the way back to its sender
/// </summary>
public interface IConsumeContext
{
    string Topic { get; }

    void Respond(string name);

    void Respond<T>(T message) where T : class;

    void Respond<T>(string name, T body) where T : class;

    Task RespondAsync(string name);

    Task RespondAsync<T>(T message) where T : class;

    Task RespondAsync<T>(string name, T body) where T : class;
}

public interface IConsumeContext<out T> : IConsumeContext where T : class
{
    T Message { get; }
}
