namespace RazvojnaMapa.Application.Portfolios;

/// <summary>
/// One element of a page template. Kind is "text", "image" or "shape"; Bind names a data path
/// (<see cref="PortfolioBindings"/>), Slot groups the elements that show the same photo, note or
/// result, and ShowIf hides the element unless its condition holds ("!" negates).
/// </summary>
public sealed class TemplateElement
{
    public string Kind { get; set; } = "shape";
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double Rotation { get; set; }
    public double Opacity { get; set; } = 1;
    public string? Label { get; set; }
    public string? Bind { get; set; }
    public string? Slot { get; set; }
    public string? ShowIf { get; set; }

    // text
    public LocalizedText? Text { get; set; }
    public string? Style { get; set; }
    public string? FontFamily { get; set; }
    public double? FontSize { get; set; }
    public bool? Bold { get; set; }
    public bool? Italic { get; set; }
    public string? Color { get; set; }
    public HorizontalAlign Align { get; set; }
    public VerticalAlign VerticalAlign { get; set; }
    public double LineHeight { get; set; } = 1.25;

    // image
    public string? Resource { get; set; }
    public ImageFit Fit { get; set; }
    public ImageFrame? Frame { get; set; }
    public LocalizedText? Placeholder { get; set; }

    // shape
    public ShapeKind Shape { get; set; }
    public string? Fill { get; set; }
    public string? Stroke { get; set; }
    public double StrokeWidth { get; set; }
    public double CornerRadius { get; set; }
    public List<double>? Dash { get; set; }
}
