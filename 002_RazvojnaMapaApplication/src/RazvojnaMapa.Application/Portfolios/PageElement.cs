/*
 * Models a portfolio page's editable element plane for JSON storage: a background fill plus placed
 * elements, where the "kind" property tells the serializer whether an element is a text, image or
 * shape element. Clone on each subclass builds a new instance holding its own fields, then passes
 * it to CloneBase, which gives it a fresh Id and copies the shared geometry, visibility, lock,
 * opacity, label and data binding.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RazvojnaMapa.Application.Portfolios;

/// In-memory model of a portfolio page: the editable element plane, serialized as JSON.

/// Page fill: Color (@token or #hex) or an Image.
public sealed class PageBackground
{
    public string Color { get; set; } = "@paper";
    public ImageSource? Image { get; set; }
}

/// A placed element. The "kind" discriminator selects TextElement/ImageElement/ShapeElement.
/// Clone gives the copy a new Id.
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(TextElement), "text")]
[JsonDerivedType(typeof(ImageElement), "image")]
[JsonDerivedType(typeof(ShapeElement), "shape")]
public abstract class PageElement
{
    /// <summary>
    /// Each new element gets a fresh Id on construction.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double Rotation { get; set; }
    public bool Visible { get; set; } = true;
    public bool Locked { get; set; }
    public double Opacity { get; set; } = 1;
    public string? Label { get; set; }
    public DataBinding? Binding { get; set; }

    public abstract PageElement Clone();

    protected T CloneBase<T>(T copy) where T : PageElement
    {
        // Overwrites the Id the copy got at construction, so copy and original never share an Id.
        copy.Id = Guid.NewGuid();
        copy.X = X;
        copy.Y = Y;
        copy.Width = Width;
        copy.Height = Height;
        copy.Rotation = Rotation;
        copy.Visible = Visible;
        copy.Locked = Locked;
        copy.Opacity = Opacity;
        copy.Label = Label;
        // An empty with-expression makes a new DataBinding holding the same Path, Generated and
        // Overridden values, so the copy does not share the original's binding instance.
        copy.Binding = Binding is null ? null : Binding with { };
        return copy;
    }
}

/// The data path an element is bound to, the value generation last produced for it (Generated),
/// and whether the element is pinned against regeneration (Overridden).
public sealed record DataBinding(string Path, string? Generated = null, bool Overridden = false);

public sealed class TextElement : PageElement
{
    public string Text { get; set; } = "";
    public string Style { get; set; } = "body";
    public string? FontFamily { get; set; }
    public double? FontSize { get; set; }
    public bool? Bold { get; set; }
    public bool? Italic { get; set; }
    public bool? Underline { get; set; }
    public string? Color { get; set; }
    public HorizontalAlign Align { get; set; }
    public VerticalAlign VerticalAlign { get; set; }
    public bool Wrap { get; set; } = true;
    public double LineHeight { get; set; } = 1.25;

    /// <summary>
    /// The subclass fields are set in the initializer first; CloneBase then fills in the base
    /// fields and the new Id.
    /// </summary>
    public override PageElement Clone() => CloneBase(new TextElement
    {
        Text = Text, Style = Style, FontFamily = FontFamily, FontSize = FontSize, Bold = Bold,
        Italic = Italic, Underline = Underline, Color = Color, Align = Align, VerticalAlign = VerticalAlign,
        Wrap = Wrap, LineHeight = LineHeight,
    });
}

public sealed class ImageElement : PageElement
{
    public ImageSource? Source { get; set; }
    public ImageFit Fit { get; set; }
    /// <summary>
    /// Starts as the whole image, the rectangle (0, 0, 1, 1).
    /// </summary>
    public CropRect Crop { get; set; } = CropRect.Full;
    public ImageFrame? Frame { get; set; }
    public double CornerRadius { get; set; }
    public string? Placeholder { get; set; }
    public string? Fallback { get; set; }

    /// <summary>
    /// Source, Crop and Frame are records assigned by reference, so the copy points at the same
    /// instances as the original.
    /// </summary>
    public override PageElement Clone() => CloneBase(new ImageElement
    {
        Source = Source, Fit = Fit, Crop = Crop, Frame = Frame, CornerRadius = CornerRadius,
        Placeholder = Placeholder, Fallback = Fallback,
    });
}

/// A vector/primitive shape with fill, stroke and an optional dash pattern.
public sealed class ShapeElement : PageElement
{
    public ShapeKind Shape { get; set; }
    public string? Fill { get; set; }
    public string? Stroke { get; set; }
    public double StrokeWidth { get; set; }
    public double CornerRadius { get; set; }
    public List<double>? Dash { get; set; }

    /// <summary>
    /// The spread builds a new list with the same values, so changing the copy's Dash leaves the
    /// original's pattern unchanged.
    /// </summary>
    public override PageElement Clone() => CloneBase(new ShapeElement
    {
        Shape = Shape, Fill = Fill, Stroke = Stroke, StrokeWidth = StrokeWidth,
        CornerRadius = CornerRadius, Dash = Dash is null ? null : [.. Dash],
    });
}
