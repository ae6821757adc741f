using EvroBex.Contracts.Models;

namespace EvroBex.Svc.Services.PingChecker;

public interface IPingCheckerService
{
    void DoChecks(PingCheck[] newPingChecks);
}
