namespace EvroBex.UI.Localization;

public interface ILocalizationContext
{
    LocalizableResources LocalizableResources { get; }
}
