using System.Threading.Tasks;

namespace EvroBex.Svc.Services;

public interface ISendingSystemInformationService
{
    Task SendSystemInformation();
}
