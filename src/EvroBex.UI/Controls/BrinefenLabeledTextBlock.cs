using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace EvroBex.UI.Controls;

/// <summary>A title, a value in a colour (a colour name or #hex) and a button on one line</summary>
public class BrinefenLabeledTextBlock : UserControl
{
    public static readonly StyledProperty<string> TitleProperty = AvaloniaProperty.Register<BrinefenLabeledTextBlock, string>(nameof(Title));
    public static readonly StyledProperty<string> ValueProperty = AvaloniaProperty.Register<BrinefenLabeledTextBlock, string>(nameof(Value));
    public static readonly StyledProperty<string> ColorProperty = AvaloniaProperty.Register<BrinefenLabeledTextBlock, string>(nameof(Color));
    public static readonly StyledProperty<ICommand> ButtonCommandProperty = AvaloniaProperty.Register<BrinefenLabeledTextBlock, ICommand>(nameof(ButtonCommand));

    private readonly TextBlock title = new() { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
    private readonly TextBlock value = new() { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private readonly Button button = new() { Margin = new Thickness(5, 0, 0, 0) };
    private readonly Grid grid = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

    public BrinefenLabeledTextBlock()
    {
        Grid.SetColumn(value, 1);
        Grid.SetColumn(button, 2);
        grid.Children.AddRange([title, value, button]);
        Content = grid;
    }

    public string Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public string Color { get => GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
    public ICommand ButtonCommand { get => GetValue(ButtonCommandProperty); set => SetValue(ButtonCommandProperty, value); }

    public double TitleWidth { get => title.Width; set => title.Width = value; }
    public string ButtonText { get => button.Content as string; set => button.Content = value; }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == TitleProperty) title.Text = Title;
        else if (change.Property == ValueProperty) value.Text = Value;
        else if (change.Property == ColorProperty) value.Foreground = string.IsNullOrEmpty(Color) ? null : Brush.Parse(Color);
        else if (change.Property == ButtonCommandProperty) button.Command = ButtonCommand;
    }
}
