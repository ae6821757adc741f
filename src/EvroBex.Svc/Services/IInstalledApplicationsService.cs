using System.Collections.Generic;
using System.Threading.Tasks;
using EvroBex.Contracts.Models.SystemInfo;

namespace EvroBex.Svc.Services;

public interface IInstalledApplicationsService
{
    Task<IReadOnlyCollection<InstalledApplication>?> GetInstalledApplications();

    Task Reload();
}
