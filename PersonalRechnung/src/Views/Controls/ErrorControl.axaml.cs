using Avalonia;
using Avalonia.Controls;

namespace PersonalRechnung;

/// <summary>
/// Zeigt eine Fehlermeldung an, solange <see cref="Text"/> nicht leer ist.
/// </summary>
public partial class ErrorControl : UserControl
{
    /// <summary>
    /// A styled property, so the message can be bound from XAML.
    /// </summary>
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<ErrorControl, string?>(nameof(Text));

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public ErrorControl()
    {
        InitializeComponent();
    }
}
