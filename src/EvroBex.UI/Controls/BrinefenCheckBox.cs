using Avalonia;
using Avalonia.Controls;

namespace EvroBex.UI.Controls;

/// <summary>A check box with a title</summary>
public class BrinefenCheckBox : CheckBox
{
    public static readonly StyledProperty<string> TitleProperty = AvaloniaProperty.Register<BrinefenCheckBox, string>(nameof(Title));

    protected override Type StyleKeyOverride => typeof(CheckBox);

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == TitleProperty)
        {
            Content = Title;
        }
    }
}
