using Avalonia.Controls;
using Avalonia.Controls.Templates;
using EvroBex.UI.ViewModels;

namespace EvroBex.UI;

/// <summary>
///     The view of a view model by name: EvroBex.UI.ViewModels.XViewModel → EvroBex.UI.Views.XView
/// </summary>
public class ViewLocator : IDataTemplate
{
    public Control Build(object data)
    {
        var name = data.GetType().FullName!.Replace(".ViewModels.", ".Views.").Replace("ViewModel", "View");
        var type = Type.GetType(name);

        return type != null ? (Control)Activator.CreateInstance(type)! : new TextBlock { Text = "Not found: " + name };
    }

    public bool Match(object data) => data is ViewModelBase;
}
