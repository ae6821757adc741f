/*
 * Dashboard loading status, numbered from one, so the default zero matches neither.
 */
namespace EvroBex.UI.ViewModels;

public enum DashboardViewModelState
{
    Loading = 1,
    Ready,
}
