using System.Threading;
using System.Threading.Tasks;

namespace EvroBex.Svc.Services.Phoenix
{
    public interface IPhoenixReplyHandler
    {
        void Resolve(PhoenixEnvelope envelope);
        Task<PhoenixEnvelope> WaitReply(CancellationToken ct = default);
    }
}
