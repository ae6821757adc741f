/*
 * Lists branding colors with Default at 0, so an unset value reads as Default.
 */
namespace EvroBex.Contracts.Models
{
    public enum BrandingColorEnum
    {
        Default,
        Black,
        Silver,
        Gray,
        Purple,
        Blue,
        Teal,
        Turquoise,
        LightGreen,
        Green,
        Yellow,
        Orange,
        Red,
        Magenta,
        White
    }
}
