/*
 * Converter that turns a bool into a horizontal scrollbar setting: true gives Auto, false gives
 * Disabled.
 */
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;

namespace RazvojnaMapa.Desktop.Support;

public static class SupportScrolling
{
    public static readonly FuncValueConverter<bool, ScrollBarVisibility> Horizontal =
        new(actual => actual ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled);
}
