namespace EvroBex.UI.Branding;

public interface IBrandingContext
{
    event EventHandler BrandingChanged;

    string Name { get; }

    bool IsBrandingEnabled { get; set; }
}
