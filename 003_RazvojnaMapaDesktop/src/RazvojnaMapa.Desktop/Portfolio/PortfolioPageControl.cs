/*
 * Render works in page millimetres: it scales the page to fit the control, centres it, pushes that
 * transform and a page clip, then draws the background and each element, turned about its own
 * centre. Pictures are requested from the shared image store at the on-screen pixel density under
 * a cancellable token. Render subscribes to that store's Loaded event, so a picture that finishes
 * loading redraws the page. A frame with no drawable picture shows either the picture's fallback
 * text or, with hints on, a dashed placeholder. Detaching unsubscribes from the store and cancels
 * pending loads.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Desktop.Localization;
using RazvojnaMapa.Desktop.ViewModels.Pages;

namespace RazvojnaMapa.Desktop.Portfolio;

/// <summary>
/// Draws one portfolio page: its background, then its shapes, pictures and text in order, in the
/// page's millimetres scaled to the control. The pictures come from the shared
/// <see cref="PortfolioEditorViewModel.Images"/>; the page is drawn again as each one arrives.
/// The editor bumps <see cref="Revision"/> after changing the page in place, hides the text it
/// is editing (<see cref="HiddenElement"/>), and shows hints in empty picture frames.
/// </summary>
public sealed class PortfolioPageControl : Control
{
    public static readonly StyledProperty<DocumentPage?> PageProperty =
        AvaloniaProperty.Register<PortfolioPageControl, DocumentPage?>(nameof(Page));

    public static readonly StyledProperty<DocumentTheme?> PageThemeProperty =
        AvaloniaProperty.Register<PortfolioPageControl, DocumentTheme?>(nameof(PageTheme));

    public static readonly StyledProperty<int> RevisionProperty =
        AvaloniaProperty.Register<PortfolioPageControl, int>(nameof(Revision));

    public static readonly StyledProperty<bool> ShowHintsProperty =
        AvaloniaProperty.Register<PortfolioPageControl, bool>(nameof(ShowHints), true);

    public static readonly StyledProperty<Guid?> HiddenElementProperty =
        AvaloniaProperty.Register<PortfolioPageControl, Guid?>(nameof(HiddenElement));

    /// <summary>
    /// Stands in when PageTheme is null, so colour and style resolution always has a theme to read.
    /// </summary>
    private static readonly DocumentTheme NoTheme = new();
    private PortfolioImages? _images;
    /// <summary>
    /// Passed to every picture request; detaching cancels it and swaps in a fresh source, so a
    /// reattached control can load again.
    /// </summary>
    private CancellationTokenSource _loads = new();

    static PortfolioPageControl()
    {
        // Revision is listed because an edit made in place keeps the same Page object, which alone
        // would not trigger a redraw.
        AffectsRender<PortfolioPageControl>(PageProperty, PageThemeProperty, RevisionProperty,
            ShowHintsProperty, HiddenElementProperty);
        // Only the page and its revision can change the page's proportions; the theme, hints and
        // hidden element do not.
        AffectsMeasure<PortfolioPageControl>(PageProperty, RevisionProperty);
    }

    public DocumentPage? Page
    {
        get => GetValue(PageProperty);
        set => SetValue(PageProperty, value);
    }

    public DocumentTheme? PageTheme
    {
        get => GetValue(PageThemeProperty);
        set => SetValue(PageThemeProperty, value);
    }

    public int Revision
    {
        get => GetValue(RevisionProperty);
        set => SetValue(RevisionProperty, value);
    }

    public bool ShowHints
    {
        get => GetValue(ShowHintsProperty);
        set => SetValue(ShowHintsProperty, value);
    }

    public Guid? HiddenElement
    {
        get => GetValue(HiddenElementProperty);
        set => SetValue(HiddenElementProperty, value);
    }

    /// <summary>Takes the page's proportions within the space offered.</summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        if (Page is not { Width: > 0, Height: > 0 } page) return default;
        // The smaller ratio keeps the whole page visible: 400×400 offered for a 210×297 page gives
        // min(1.905, 1.347) = 1.347, so 282.8×400.
        var scale = Math.Min(availableSize.Width / page.Width, availableSize.Height / page.Height);
        // An unbounded space, such as infinity in both directions, gives an infinite scale; the
        // page then takes a fixed size based on 96 units per inch.
        if (!double.IsFinite(scale)) scale = 96 / PortfolioRendering.MillimetresPerInch;
        return new Size(page.Width * scale, page.Height * scale);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Without unsubscribing, the shared store would keep invalidating, and keep alive, a
        // control that is no longer shown.
        Watch(null);
        _loads.Cancel();
        _loads.Dispose();
        _loads = new CancellationTokenSource();
    }

    public override void Render(DrawingContext context)
    {
        if (Page is not { Width: > 0, Height: > 0 } page) return;
        var theme = PageTheme ?? NoTheme;
        var scale = Math.Min(Bounds.Width / page.Width, Bounds.Height / page.Height);
        // Zero-sized bounds give a scale of 0, and nothing can be drawn.
        if (!double.IsFinite(scale) || scale <= 0) return;
        // Called on every render because the shared store can be replaced; Watch does nothing when
        // the reference is unchanged.
        Watch(PortfolioEditorViewModel.Images);
        // Pictures are asked for at the size they take on screen.
        var pixels = scale * (TopLevel.GetTopLevel(this)?.RenderScaling ?? 1);
        // Centres the page in the leftover space: bounds of 400×400 with a page drawn at 282.8×400
        // give an offset of (58.6, 0).
        var offset = new Point((Bounds.Width - page.Width * scale) / 2, (Bounds.Height - page.Height * scale) / 2);

        // The scale is applied before the translation, so everything drawn inside this block uses
        // page millimetres.
        using (context.PushTransform(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(offset.X, offset.Y)))
        {
            var area = new Rect(0, 0, page.Width, page.Height);
            using (context.PushClip(area))
            {
                context.FillRectangle(Brush(ColorValue.Resolve(page.Background.Color, page, theme)), area);
                if (page.Background.Image is { } background)
                    DrawPicture(context, background, area, ImageFit.Cover, CropRect.Full, theme, pixels);

                foreach (var element in PortfolioRendering.Drawn(page))
                {
                    // Leaves out the element being edited, so its text is not drawn under the
                    // editor's own text box.
                    if (element.Id == HiddenElement) continue;
                    var bounds = new Rect(element.X, element.Y, element.Width, element.Height);
                    var center = bounds.Center;
                    // Turns the element about its centre: move the centre to the origin, rotate
                    // (degrees converted to radians), move it back. The using declarations pop
                    // this transform and the opacity at the end of each pass of the loop.
                    using var rotation = context.PushTransform(Matrix.CreateTranslation(-center.X, -center.Y)
                        * Matrix.CreateRotation(element.Rotation * Math.PI / 180)
                        * Matrix.CreateTranslation(center.X, center.Y));
                    using var opacity = context.PushOpacity(PortfolioRendering.Opacity(element));
                    try
                    {
                        switch (element)
                        {
                            case ShapeElement shape:
                                DrawShape(context, shape, bounds, page, theme);
                                break;
                            case ImageElement image:
                                DrawImage(context, image, bounds, page, theme, pixels);
                                break;
                            // An empty text element draws nothing.
                            case TextElement text when text.Text.Length > 0:
                                PortfolioText.Draw(context, text, bounds, page, theme);
                                break;
                        }
                    }
                    catch (Exception caught) when (caught is ArgumentException or FormatException or InvalidOperationException)
                    {
                        // A value the page cannot draw leaves that element out, as the export does.
                    }
                }
            }
        }
    }

    private static void DrawShape(DrawingContext context, ShapeElement shape, Rect bounds, DocumentPage page, DocumentTheme theme)
    {
        // A line is never filled, even when it has a fill.
        var fill = shape.Fill is null || shape.Shape == ShapeKind.Line ? null : Brush(ColorValue.Resolve(shape.Fill, page, theme));
        // A dash is used only when all its values are finite and not negative and their sum is
        // positive. An odd count is repeated so the on/off pattern stays even: [4, 2, 1] becomes
        // [4, 2, 1, 4, 2, 1].
        var stroke = shape.Stroke is null || shape.StrokeWidth <= 0 || !double.IsFinite(shape.StrokeWidth) ? null : new ImmutablePen(
            Brush(ColorValue.Resolve(shape.Stroke, page, theme)),
            shape.StrokeWidth,
            shape.Dash is { Count: > 0 } dash && dash.All(value => value >= 0 && double.IsFinite(value)) && dash.Sum() > 0
                ? new ImmutableDashStyle(dash.Count % 2 == 0 ? dash : [.. dash, .. dash], 0)
                : null,
            PenLineCap.Round);
        switch (shape.Shape)
        {
            case ShapeKind.Ellipse:
                context.DrawEllipse(fill, stroke, bounds.Center, bounds.Width / 2, bounds.Height / 2);
                break;
            case ShapeKind.Line:
                // A line runs corner to corner across its bounds and needs a stroke to be visible.
                if (stroke is not null) context.DrawLine(stroke, bounds.TopLeft, bounds.BottomRight);
                break;
            default:
                // Rectangles, and any kind not matched above, are drawn as rounded rectangles.
                var radius = PortfolioRendering.ShapeRadius(shape, Box(bounds));
                context.DrawRectangle(fill, stroke, bounds, radius, radius);
                break;
        }
    }

    private void DrawImage(DrawingContext context, ImageElement image, Rect bounds, DocumentPage page, DocumentTheme theme, double pixels)
    {
        var radius = PortfolioRendering.ImageRadius(image, Box(bounds));
        // The picture, the fallback and the hint all take the frame's rounded corners.
        using (context.PushClip(new RoundedRect(bounds, radius)))
        {
            if (image.Source is not { } source || !DrawPicture(context, source, bounds, image.Fit, image.Crop, theme, pixels))
            {
                // True when there is no source, no store, or the store reports the picture
                // missing. A picture still loading leaves the frame empty until Loaded brings a
                // redraw.
                var missing = image.Source is null || _images?.IsMissing(image.Source, theme) != false;
                if (!string.IsNullOrEmpty(image.Fallback) && missing)
                {
                    context.FillRectangle(Brush(ColorValue.Resolve("@soft", page, theme)), bounds);
                    PortfolioText.DrawFallback(context, image, bounds, page, theme);
                }
                else if (ShowHints && missing)
                {
                    // An empty frame shows where a photo goes and what it is for.
                    context.FillRectangle(Brush(ColorValue.Resolve("@soft", page, theme)), bounds);
                    // Keeps the dashed border inside the clip: 0.5 mm for most frames, and a
                    // quarter of the shorter side for tiny ones (1×1 gives 0.25).
                    var inset = Math.Min(0.5, Math.Min(bounds.Width, bounds.Height) / 4);
                    context.DrawRectangle(null, new ImmutablePen(Brush(ColorValue.Resolve("@line", page, theme)), 0.4,
                        new ImmutableDashStyle([4, 3], 0)), bounds.Deflate(inset), radius, radius);
                    PortfolioText.DrawFallback(context,
                        new ImageElement { Fallback = image.Placeholder ?? LocalizationService.Current.PortfolioEmptyPhoto },
                        bounds, page, theme);
                }
            }
        }
        // The frame is stroked after the clip is popped, so its stroke is not cut by the rounded
        // clip.
        if (image.Frame is { Width: > 0 } frame && double.IsFinite(frame.Width))
        {
            var (area, effective) = PortfolioRendering.FrameStroke(frame, Box(bounds), radius);
            context.DrawRectangle(null, new ImmutablePen(Brush(ColorValue.Resolve(frame.Color, page, theme)), frame.Width),
                new Rect(area.X, area.Y, area.Width, area.Height), effective, effective);
        }
    }

    /// <summary>Draws a picture once it is decoded; false while it is loading or missing.</summary>
    private bool DrawPicture(DrawingContext context, ImageSource source, Rect bounds, ImageFit fit, CropRect crop,
        DocumentTheme theme, double pixels)
    {
        // Asks for the frame's width in screen pixels: a 60 mm frame at 2.02 pixels per mm asks
        // for about 121 pixels.
        var bitmap = _images?.Get(source, theme, bounds.Width * pixels, _loads.Token);
        if (bitmap is null) return false;
        // Returns the part of the bitmap to take and the rectangle on the page it fills, according
        // to the crop and the fit.
        var (area, target) = PortfolioRendering.FitImage(bitmap.Size.Width, bitmap.Size.Height, crop, fit, Box(bounds));
        context.DrawImage(bitmap, new Rect(area.X, area.Y, area.Width, area.Height),
            new Rect(target.X, target.Y, target.Width, target.Height));
        return true;
    }

    /// <summary>Follows the shared pictures, which change with the workspace.</summary>
    private void Watch(PortfolioImages? images)
    {
        // Returning early on the same store keeps Loaded from being subscribed twice.
        if (ReferenceEquals(images, _images)) return;
        if (_images is not null) _images.Loaded -= OnImageLoaded;
        _images = images;
        if (_images is not null) _images.Loaded += OnImageLoaded;
    }

    private void OnImageLoaded(object? sender, EventArgs e) => InvalidateVisual();

    private static Application.Portfolios.Box Box(Rect rect) => new(rect.X, rect.Y, rect.Width, rect.Height);

    private static ImmutableSolidColorBrush Brush(string literal)
    {
        var (alpha, red, green, blue) = ColorValue.Parse(literal);
        return new ImmutableSolidColorBrush(Color.FromArgb(alpha, red, green, blue));
    }
}
