using System.Windows.Input;

namespace EvroBex.UI.ViewModels;

public class DashboardButtonViewModel
{
    public DashboardButtonViewModel(string icon, string name, ICommand command)
    {
        Icon = icon;
        Name = name;
        Command = command;
    }

    public string Icon { get; }
    public string Name { get; }
    public ICommand Command { get; }
}
