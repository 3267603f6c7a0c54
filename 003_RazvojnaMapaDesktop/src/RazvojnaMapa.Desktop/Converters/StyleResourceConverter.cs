using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace RazvojnaMapa.Desktop.Converters;

/// <summary>
/// Turns a resource key that a view model names (an icon geometry, a brush, a colour) into the
/// application's resource for the current theme variant. An unknown key leaves the property unset.
/// </summary>
public sealed class StyleResourceConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string { Length: > 0 } key
        && Avalonia.Application.Current is { } application
        && application.TryGetResource(key, application.ActualThemeVariant, out var resource)
            ? resource
            : AvaloniaProperty.UnsetValue;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException("A resource cannot be turned back into its key.");
}
