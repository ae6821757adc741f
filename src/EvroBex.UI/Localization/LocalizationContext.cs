namespace EvroBex.UI.Localization;

public class LocalizationContext : ILocalizationContext
{
    public static readonly LocalizationContext Default = new();

    public LocalizableResources LocalizableResources { get; } = new();
}
