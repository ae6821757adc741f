using System.Threading.Tasks;
using EvroBex.CLI.Options;

namespace EvroBex.CLI.Services;

public interface ISvcConnectionService
{
    Task Handle(OptionsBase options);
}
