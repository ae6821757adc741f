/*
 * Lists interface languages, numbered from one, so the default zero matches neither language.
 */
namespace EvroBex.UI.Localization;

public enum Locale
{
    En = 1,
    Ru,
}
