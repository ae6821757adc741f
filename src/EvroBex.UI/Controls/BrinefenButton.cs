using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace EvroBex.UI.Controls;

/// <summary>A button in the brand colour: filled, or outlined when IsOutline</summary>
public class BrinefenButton : Button
{
    public static readonly StyledProperty<string> TextProperty = AvaloniaProperty.Register<BrinefenButton, string>(nameof(Text));
    public static readonly StyledProperty<IBrush> ColorProperty = AvaloniaProperty.Register<BrinefenButton, IBrush>(nameof(Color), Brushes.SteelBlue);
    public static readonly StyledProperty<bool> IsOutlineProperty = AvaloniaProperty.Register<BrinefenButton, bool>(nameof(IsOutline));

    protected override Type StyleKeyOverride => typeof(Button);

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public IBrush Color
    {
        get => GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    public bool IsOutline
    {
        get => GetValue(IsOutlineProperty);
        set => SetValue(IsOutlineProperty, value);
    }

    public BrinefenButton()
    {
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        BorderThickness = new Thickness(1);
        Update();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == TextProperty || change.Property == ColorProperty || change.Property == IsOutlineProperty)
        {
            Update();
        }
    }

    private void Update()
    {
        Content = Text;
        BorderBrush = Color;
        Background = IsOutline ? Brushes.Transparent : Color;
        Foreground = IsOutline ? Color : Brushes.White;
    }
}
