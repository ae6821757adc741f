using EvroBex.UI.Localization;

namespace EvroBex.UI.ViewModels;

public class LocalizableViewModel : ViewModelBase
{
    public LocalizableViewModel(ILocalizationContext localizationContext)
    {
        Localization = localizationContext.LocalizableResources;
    }

    public LocalizableResources Localization { get; }
}
