/*
 * Declares asynchronous retrieval of an InstanceSummary, with forceReload false unless the caller
 * asks for it.
 */
using System.Threading.Tasks;
using EvroBex.Contracts.ApiContracts;

namespace EvroBex.Core.Services
{
    public interface IInstanceSummaryService
    {
        Task<InstanceSummary> GetInstanceSummary(bool forceReload = false);
    }
}
