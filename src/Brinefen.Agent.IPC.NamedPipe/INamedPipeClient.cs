/*
 * A connection that is set up by Initialize, which reports success as a bool.
 */
using System;

namespace Brinefen.Agent.IPC.NamedPipe;

public interface INamedPipeClient<TType> : IConnection<TType> where TType : Enum
{
    delegate INamedPipeClient<TType> Factory(string name);

    bool Initialize();
}
