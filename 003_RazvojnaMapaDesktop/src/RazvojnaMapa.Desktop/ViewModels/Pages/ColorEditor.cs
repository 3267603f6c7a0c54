/*
 * Keeps one colour in two synchronised forms, a hex literal and hue, saturation, lightness and
 * opacity sliders, and pushes every accepted change to the target through the apply callback. Open
 * loads the target's colour through Load. Typing in the hex box goes through Normalize and then
 * Load, and slider moves go through FromSliders, which writes the hex back. The _syncing flag
 * keeps these paths from setting each other off while code fills in the fields. Done records the
 * colour in a static recent list, newest first.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RazvojnaMapa.Application.Portfolios;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

/// <summary>
/// The inline colour editor: one colour as hex and as hue, saturation, lightness and opacity.
/// Each change is applied as it is made; Done keeps the colour among the recent ones, which
/// every editor shares.
/// </summary>
public sealed partial class ColorEditor : ObservableObject
{
    /// <summary>
    /// Done trims the shared list to this many entries, dropping the oldest from the end.
    /// </summary>
    private const int RecentLimit = 10;
    private static readonly ObservableCollection<ColorChoice> Recent = [];
    private readonly Action<string> _apply;
    private readonly Func<string?> _current;
    /// <summary>
    /// True while code writes HexText or the sliders. The change handlers then return at once, so a
    /// load does not apply the colour and a slider move does not reparse its own hex.
    /// </summary>
    private bool _syncing;

    /// <param name="apply">Writes a colour literal to what is being edited.</param>
    /// <param name="current">The colour it has now, as a literal; null when there is none.</param>
    public ColorEditor(Action<string> apply, Func<string?> current)
    {
        _apply = apply;
        _current = current;
    }

    /// <summary>The hue track: the colour wheel at full saturation, left to right.</summary>
    public static IBrush HueBrush { get; } = new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
        GradientStops = [.. Enumerable.Range(0, 7).Select(step =>
            new GradientStop(new HslColor(1, step % 6 * 60, 1, .5).ToRgb(), step / 6d))]
    };

    public IReadOnlyList<ColorChoice> RecentColors => Recent;

    [ObservableProperty]
    public partial bool IsOpen { get; private set; }

    [ObservableProperty]
    public partial string HexText { get; set; } = "#333333";

    [ObservableProperty]
    public partial bool IsHexValid { get; private set; } = true;

    /// <summary>
    /// Hue is in degrees. The hue track's seven stops sit at 0, 60, and so on up to 300, then 0
    /// again at offset 1, so both ends of the track show the same hue.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewBrush), nameof(SaturationBrush), nameof(LightnessBrush))]
    public partial double Hue { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewBrush), nameof(SaturationBrush), nameof(LightnessBrush))]
    public partial double Saturation { get; set; }

    /// <summary>
    /// Saturation, lightness and opacity are percents from 0 to 100, and Current divides them by
    /// 100 for HslColor. The defaults (saturation 0, lightness 20) agree with #333333, since 0x33
    /// is 51 and 51/255 is 0.2.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewBrush), nameof(SaturationBrush), nameof(LightnessBrush))]
    public partial double Lightness { get; set; } = 20;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewBrush))]
    public partial double Opacity { get; set; } = 100;

    public IBrush PreviewBrush => new ImmutableSolidColorBrush(Current);

    public IBrush SaturationBrush => Track(Hsl(Hue, 0, Lightness), Hsl(Hue, 100, Lightness));

    /// <summary>
    /// There are three stops, so the middle of the track is the hue at 50% lightness, between the
    /// 0% and 100% ends.
    /// </summary>
    public IBrush LightnessBrush => Track(Hsl(Hue, Saturation, 0), Hsl(Hue, Saturation, 50), Hsl(Hue, Saturation, 100));

    private Color Current => new HslColor(Opacity / 100, Hue, Saturation / 100, Lightness / 100).ToRgb();

    /// <summary>Opens the editor on the colour the target has now.</summary>
    [RelayCommand]
    private void Open()
    {
        // Falls back to #333333 when the target has no colour or its value is not a colour
        // literal.
        Load(_current() is { } current && ColorValue.IsLiteral(current) ? current : "#333333");
        IsOpen = true;
    }

    public void Close() => IsOpen = false;

    [RelayCommand]
    private void Done()
    {
        // Only a valid hex is remembered; an invalid one still closes the editor.
        if (Normalize(HexText) is { } hex)
        {
            // Removes any earlier entry of the same colour, ignoring case, so choosing a colour
            // again moves it to the front instead of listing it twice.
            Recent.Remove(Recent.FirstOrDefault(choice => string.Equals(choice.Hex, hex, StringComparison.OrdinalIgnoreCase))!);
            Recent.Insert(0, new ColorChoice(hex, hex, hex));
            while (Recent.Count > RecentLimit) Recent.RemoveAt(Recent.Count - 1);
        }
        Close();
    }

    [RelayCommand]
    private void PickRecent(ColorChoice? choice)
    {
        if (choice is null) return;
        Load(choice.Hex);
        // Picking a recent colour applies it at once but leaves the editor open.
        _apply(choice.Hex);
    }

    partial void OnHexTextChanged(string value)
    {
        if (_syncing) return;
        var hex = Normalize(value);
        // Invalid text marks the box and leaves the sliders and the target unchanged.
        IsHexValid = hex is not null;
        if (hex is null) return;
        // keepText leaves the box as typed. For example, 33aa55, if it is a literal once # is
        // added, applies #33AA55 while the box still shows 33aa55.
        Load(hex, keepText: true);
        _apply(hex);
    }

    partial void OnHueChanged(double value) => FromSliders();

    partial void OnSaturationChanged(double value) => FromSliders();

    partial void OnLightnessChanged(double value) => FromSliders();

    partial void OnOpacityChanged(double value) => FromSliders();

    private void FromSliders()
    {
        if (_syncing) return;
        // Builds the literal from the slider values, then writes it to the box under _syncing so
        // OnHexTextChanged does not reload the sliders from their own output.
        var hex = Format(Current);
        _syncing = true;
        HexText = hex;
        IsHexValid = true;
        _syncing = false;
        _apply(hex);
    }

    /// <summary>Shows a colour in every field without applying it.</summary>
    private void Load(string literal, bool keepText = false)
    {
        // Every caller passes a literal checked by IsLiteral or Normalize: Open's target value or
        // default, typed text, or a recent entry stored after Normalize.
        var (alpha, red, green, blue) = ColorValue.Parse(literal);
        var hsl = Color.FromArgb(alpha, red, green, blue).ToHsl();
        _syncing = true;
        if (!keepText) HexText = literal.ToUpperInvariant();
        IsHexValid = true;
        Hue = Math.Round(hsl.H, 1);
        Saturation = Math.Round(hsl.S * 100, 1);
        Lightness = Math.Round(hsl.L * 100, 1);
        // Opacity is alpha as a percent, rounded and held to at least 5. Alpha 128 gives 50, and
        // alpha 0 gives 5.
        Opacity = Math.Clamp(Math.Round(alpha / 2.55), 5, 100);
        _syncing = false;
    }

    /// <summary>A typed colour as a literal, the # optional; null when it is none.</summary>
    private static string? Normalize(string? text)
    {
        var value = text?.Trim() ?? "";
        // The # is optional; a missing one is added before the check.
        if (!value.StartsWith('#')) value = "#" + value;
        return ColorValue.IsLiteral(value) ? value.ToUpperInvariant() : null;
    }

    /// <summary>
    /// Opaque colours get six digits, #RRGGBB. Anything below full alpha gets eight, with alpha
    /// first, #AARRGGBB.
    /// </summary>
    private static string Format(Color color) => color.A == 255
        ? string.Create(CultureInfo.InvariantCulture, $"#{color.R:X2}{color.G:X2}{color.B:X2}")
        : string.Create(CultureInfo.InvariantCulture, $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}");

    private static Color Hsl(double hue, double saturation, double lightness) =>
        new HslColor(1, hue, saturation / 100, lightness / 100).ToRgb();

    /// <summary>
    /// Spreads the colours evenly: with three, the stops fall at 0, 0.5 and 1.
    /// </summary>
    private static IBrush Track(params Color[] colors) => new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
        GradientStops = [.. colors.Select((color, index) => new GradientStop(color, (double)index / (colors.Length - 1)))]
    };
}
