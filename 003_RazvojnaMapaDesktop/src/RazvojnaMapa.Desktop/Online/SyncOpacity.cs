/*
 * An Avalonia converter that dims a bound element to 0.55 opacity when the value is boolean true
 * and leaves 1.0 for anything else, null included; converting back is unsupported.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace RazvojnaMapa.Desktop.Online;

public sealed class SyncOpacity : IValueConverter
{
    public static SyncOpacity Instance { get; } = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? 0.55 : 1.0;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
