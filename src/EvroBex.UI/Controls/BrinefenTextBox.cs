using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace EvroBex.UI.Controls;

/// <summary>A text box with a label above and an error line below</summary>
public class BrinefenTextBox : UserControl
{
    public static readonly StyledProperty<string> PlaceholderProperty = AvaloniaProperty.Register<BrinefenTextBox, string>(nameof(Placeholder));
    public static readonly StyledProperty<string> LabelProperty = AvaloniaProperty.Register<BrinefenTextBox, string>(nameof(Label));
    public static readonly StyledProperty<string> ErrorMessageProperty = AvaloniaProperty.Register<BrinefenTextBox, string>(nameof(ErrorMessage));
    public static readonly StyledProperty<string> TextProperty = AvaloniaProperty.Register<BrinefenTextBox, string>(nameof(Text),
        defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    private readonly TextBlock label = new() { Margin = new Thickness(0, 0, 0, 3) };
    private readonly TextBox textBox = new();
    private readonly TextBlock error = new() { Foreground = Brushes.Red, FontSize = 11 };

    public BrinefenTextBox()
    {
        Content = new StackPanel { Margin = new Thickness(0, 5), Children = { label, textBox, error } };
        textBox.TextChanged += (_, _) => Text = textBox.Text;
    }

    public string Placeholder { get => GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }
    public string Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string ErrorMessage { get => GetValue(ErrorMessageProperty); set => SetValue(ErrorMessageProperty, value); }
    public string Text { get => GetValue(TextProperty); set => SetValue(TextProperty, value); }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == PlaceholderProperty) textBox.Watermark = Placeholder;
        else if (change.Property == LabelProperty) label.Text = Label;
        else if (change.Property == ErrorMessageProperty) error.Text = ErrorMessage;
        else if (change.Property == TextProperty && textBox.Text != Text) textBox.Text = Text;
    }
}
