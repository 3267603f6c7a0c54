/*
 * Each press decides one gesture and records the starting state: a handle gives a resize or
 * rotation, an unlocked selected element gives a move, empty page gives a marquee, and a
 * double-click on text starts text editing instead. Moves do nothing until the pointer has
 * travelled a few pixels. After that, every move recomputes positions from the recorded start and
 * reports them through GestureChanged. Release or lost capture calls EndGesture only for an edit
 * gesture that got past that threshold, so BeginGesture and EndGesture always come in pairs.
 * Render then draws outlines, handles, snap guides, the marquee and the photo-drop hint from the
 * same fields.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Desktop.ViewModels.Pages;

namespace RazvojnaMapa.Desktop.Portfolio;

/// <summary>
/// The editing surface laid over the page control: picks elements, draws the selection with its
/// handles, and turns the mouse into moves, resizes and rotations that snap to the page and to
/// the other elements. The elements change in place inside one gesture of the editor, so a whole
/// drag is a single undo step. Coordinates on the page are millimetres.
/// </summary>
internal sealed class PortfolioEditSurface : Control
{
    /// <summary>
    /// Sizes are in screen pixels and are divided by Scale when page millimetres are needed. For
    /// example, at 4 px/mm the snap threshold of 6 px becomes 1.5 mm. HandleSize is both the drawn
    /// square and the half-width of the hit area.
    /// </summary>
    private const double HandleSize = 8, RotateDistance = 22, SnapPixels = 6, DragPixels = 3;

    private static readonly ImmutableSolidColorBrush Accent = new(Color.FromRgb(0x25, 0x63, 0xEB));
    private static readonly IPen SelectionPen = new ImmutablePen(Accent, 1.5);
    private static readonly IPen LockedPen = new ImmutablePen(Accent, 1, new ImmutableDashStyle([3, 3], 0));
    private static readonly IPen GuidePen = new ImmutablePen(new ImmutableSolidColorBrush(Color.FromRgb(0xE1, 0x1D, 0x74)), 1);
    private static readonly IPen MarqueePen = new ImmutablePen(Accent, 1, new ImmutableDashStyle([4, 2], 0));
    private static readonly IBrush MarqueeFill = new ImmutableSolidColorBrush(Color.FromArgb(0x22, 0x25, 0x63, 0xEB));
    private static readonly IBrush DropFill = new ImmutableSolidColorBrush(Color.FromArgb(0x33, 0x25, 0x63, 0xEB));

    private enum Gesture { None, Move, Resize, Rotate, Marquee }

    private PortfolioEditorViewModel? _editor;
    private Gesture _gesture;
    /// <summary>
    /// Stays false until the pointer has moved DragPixels from the press, so a plain click never
    /// opens an undo step.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Screen pixels, used for the drag threshold and the marquee corner. _start holds the same
    /// point in page millimetres.
    /// </summary>
    private Point _pressed;
    private (double X, double Y) _start;
    /// <summary>
    /// Snapshots taken at the press, so every move is computed from them rather than from the
    /// previous move.
    /// </summary>
    private Box _startBox;
    private double _startRotation;
    private ResizeHandle _handle;
    /// <summary>
    /// Maps the id of each unlocked selected element to its X and Y at the press. It also serves as
    /// the exclusion list when snapping.
    /// </summary>
    private Dictionary<Guid, (double X, double Y)> _origins = [];
    private IReadOnlyList<SnapGuide> _guides = [];
    private Rect? _marquee;
    private Point? _drop;

    public PortfolioEditSurface()
    {
        // Lets the Focus call on a press take keyboard focus. With clipping off, handles and the
        // rotation knob can still be drawn beyond the page edge.
        Focusable = true;
        ClipToBounds = false;
    }

    /// <summary>The editor whose current page and selection this surface edits.</summary>
    public PortfolioEditorViewModel? Editor
    {
        get => _editor;
        set
        {
            // The old editor is detached first, so only the current editor's changes trigger a
            // redraw.
            if (_editor is not null) _editor.PropertyChanged -= EditorChanged;
            _editor = value;
            if (_editor is not null) _editor.PropertyChanged += EditorChanged;
            InvalidateVisual();
        }
    }

    private DocumentPage? Page => _editor?.CurrentPage;

    /// <summary>Screen pixels per millimetre of the page.</summary>
    private double Scale => Page is { Width: > 0 } page ? Bounds.Width / page.Width : 1;

    private void EditorChanged(object? sender, PropertyChangedEventArgs e)
    {
        // By the INotifyPropertyChanged convention, a null or empty name means every property
        // changed.
        if (e.PropertyName is nameof(PortfolioEditorViewModel.Revision) or nameof(PortfolioEditorViewModel.SelectionVersion)
            or nameof(PortfolioEditorViewModel.CurrentPage) or null or "")
        {
            InvalidateVisual();
        }
    }

    /// <summary>Shows where a dragged photo would land: the picture it would replace, or the spot; null hides it.</summary>
    public void ShowDrop(Point? position)
    {
        _drop = position;
        InvalidateVisual();
    }

    /// <summary>A point on this surface in page millimetres.</summary>
    public (double X, double Y) ToPage(Point point)
    {
        var scale = Scale;
        return (point.X / scale, point.Y / scale);
    }

    private Point ToScreen(double x, double y) => new(x * Scale, y * Scale);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_editor is null || Page is not { } page || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        Focus();
        var position = e.GetPosition(this);
        var (x, y) = ToPage(position);
        // Ctrl, Shift or Meta add to or toggle the selection, and they suppress handle gestures.
        var toggle = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Shift | KeyModifiers.Meta)) != 0;
        _pressed = position;
        _start = (x, y);
        _started = false;
        e.Handled = true;

        // Handles are tried before elements. A found handle that is null is the rotation knob.
        // Found implies HandleTarget is set, and HandleTarget is Primary, which is why Primary can
        // be taken as non-null.
        if (!toggle && HandleAt(position) is (true, var handle))
        {
            var element = _editor.Primary!;
            _startBox = PortfolioEditing.BoxOf(element);
            _startRotation = element.Rotation;
            _gesture = handle is null ? Gesture.Rotate : Gesture.Resize;
            // For a rotation the handle is not read, so the default value is only a placeholder.
            _handle = handle ?? default;
            e.Pointer.Capture(this);
            return;
        }

        // The hit tolerance is half the snap distance, 3 px, turned into millimetres. The first
        // element HitAll returns is the one taken.
        var hit = PortfolioEditing.HitAll(page, x, y, SnapPixels / 2 / Scale).FirstOrDefault();
        if (hit is TextElement && e.ClickCount == 2)
        {
            _editor.Select(hit);
            _editor.BeginTextEdit();
            _gesture = Gesture.None;
            return;
        }

        if (hit is null)
        {
            // Without a modifier the selection is cleared at once. With one, the marquee adds to
            // the existing selection.
            if (!toggle) _editor.Select(null);
            _gesture = Gesture.Marquee;
            _marquee = new Rect(position, position);
            e.Pointer.Capture(this);
            return;
        }

        if (toggle) _editor.Select(hit, toggle: true);
        else if (!_editor.IsSelected(hit.Id)) _editor.Select(hit);
        var moving = _editor.SelectedElements.Where(element => !element.Locked).ToList();
        // A toggle can just have deselected the hit, and a selection of only locked elements
        // cannot move. Either way the press starts no gesture.
        if (!_editor.IsSelected(hit.Id) || moving.Count == 0)
        {
            _gesture = Gesture.None;
            return;
        }
        _origins = moving.ToDictionary(element => element.Id, element => (element.X, element.Y));
        // The group's combined visual bounds are what snaps, so the whole selection aligns as one
        // box.
        _startBox = PortfolioEditing.Union(moving.Select(PortfolioEditing.VisualBounds));
        _gesture = Gesture.Move;
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var position = e.GetPosition(this);
        if (_editor is null || Page is not { } page)
            return;
        if (_gesture == Gesture.None)
        {
            Cursor = CursorAt(position, page);
            return;
        }

        if (!_started)
        {
            // The distance is measured as |dx| + |dy|. Below 3 px the pointer counts as still. A
            // marquee never opens an editor gesture because it changes no element.
            if (Math.Abs(position.X - _pressed.X) + Math.Abs(position.Y - _pressed.Y) < DragPixels)
                return;
            _started = true;
            if (_gesture != Gesture.Marquee) _editor.BeginGesture();
        }

        var (x, y) = ToPage(position);
        // The offset runs from the press point, not from the last move, so rounding does not
        // accumulate over a long drag.
        var dx = x - _start.X;
        var dy = y - _start.Y;
        // Holding Alt turns snapping off.
        var snap = (e.KeyModifiers & KeyModifiers.Alt) == 0;
        var threshold = SnapPixels / Scale;
        switch (_gesture)
        {
            case Gesture.Marquee:
                _marquee = new Rect(_pressed, position).Normalize();
                break;
            case Gesture.Move:
                _guides = [];
                if (snap) (dx, dy, _guides) = PortfolioEditing.Snap(page, _startBox, _origins.Keys, dx, dy, threshold);
                foreach (var element in page.Elements)
                {
                    if (!_origins.TryGetValue(element.Id, out var origin)) continue;
                    // Positions are rounded to hundredths of a millimetre.
                    element.X = Math.Round(origin.X + dx, 2);
                    element.Y = Math.Round(origin.Y + dy, 2);
                }
                _editor.GestureChanged();
                break;
            case Gesture.Resize when _editor.Primary is { } element:
                _guides = [];
                // Snapping applies only when the start rotation is a whole multiple of 360°. The
                // handle position comes from the unrotated box, because HandlePoint's rotation
                // defaults to zero.
                if (snap && _startRotation % 360 == 0)
                {
                    // The dragged handle itself snaps, as a box of no size at its place.
                    var (hx, hy) = HandlePoint(_startBox, _handle);
                    (dx, dy, _guides) = PortfolioEditing.Snap(page, new Box(hx, hy, 0, 0), [element.Id], dx, dy, threshold);
                }
                // Shift keeps the proportions, and so does an image that fits with Contain.
                var keepRatio = (e.KeyModifiers & KeyModifiers.Shift) != 0 || element is ImageElement { Fit: ImageFit.Contain };
                var box = PortfolioEditing.Resize(_startBox, _startRotation, _handle, dx, dy, keepRatio);
                element.X = Math.Round(box.X, 2);
                element.Y = Math.Round(box.Y, 2);
                element.Width = Math.Round(box.Width, 2);
                // A line keeps its height. Only its width and position follow the drag, which
                // matches its two side handles.
                element.Height = element is ShapeElement { Shape: ShapeKind.Line } ? element.Height : Math.Round(box.Height, 2);
                _editor.GestureChanged();
                break;
            case Gesture.Rotate when _editor.Primary is { } element:
                // The Shift state is passed on to RotationTowards together with the pointer
                // position in millimetres.
                element.Rotation = PortfolioEditing.RotationTowards(_startBox, x, y, (e.KeyModifiers & KeyModifiers.Shift) != 0);
                _editor.GestureChanged();
                break;
        }
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Gesture state is copied and reset before the editor check, so the surface is left idle
        // even when no page is left.
        var gesture = _gesture;
        var started = _started;
        var marquee = _marquee;
        _marquee = null;
        _gesture = Gesture.None;
        _started = false;
        _guides = [];
        e.Pointer.Capture(null);
        if (_editor is null || Page is not { } page)
            return;

        if (gesture == Gesture.Marquee && marquee is { } drawn)
        {
            // A marquee that never passed the drag threshold selects nothing. The press has
            // already cleared the selection if that was wanted.
            if (started)
            {
                var (x1, y1) = ToPage(drawn.TopLeft);
                var (x2, y2) = ToPage(drawn.BottomRight);
                // The screen rectangle is normalised, so TopLeft and BottomRight give a box with
                // non-negative size in millimetres.
                var area = new Box(x1, y1, x2 - x1, y2 - y1);
                var add = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Shift | KeyModifiers.Meta)) != 0;
                // Only visible, unlocked elements whose visual bounds touch the area are selected.
                // The modifiers at release decide whether they are added.
                _editor.SelectMany(page.Elements.Where(element => element.Visible && !element.Locked
                    && Intersects(PortfolioEditing.VisualBounds(element), area)), add);
            }
        }
        else if (gesture is Gesture.Move or Gesture.Resize or Gesture.Rotate && started)
        {
            // Closes the undo step that BeginGesture opened on the first real move.
            _editor.EndGesture();
        }
        InvalidateVisual();
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Capture taken away without a release still has to close an open gesture. A marquee is
        // dropped without selecting anything.
        if (_gesture is Gesture.Move or Gesture.Resize or Gesture.Rotate && _started)
            _editor?.EndGesture();
        _gesture = Gesture.None;
        _started = false;
        _marquee = null;
        _guides = [];
        InvalidateVisual();
    }

    /// <summary>
    /// Edges that only touch count as intersecting.
    /// </summary>
    private static bool Intersects(Box a, Box b) =>
        a.X <= b.Right && a.Right >= b.X && a.Y <= b.Bottom && a.Bottom >= b.Y;

    /// <summary>The single unlocked selection, the one that shows handles.</summary>
    private PageElement? HandleTarget => _editor is { IsSingle: true, Primary: { Locked: false } element } ? element : null;

    /// <summary>
    /// A line has only its two end handles. Every other element gets all the values of the enum.
    /// </summary>
    private static IEnumerable<ResizeHandle> Handles(PageElement element) =>
        element is ShapeElement { Shape: ShapeKind.Line }
            ? [ResizeHandle.Left, ResizeHandle.Right]
            : Enum.GetValues<ResizeHandle>();

    /// <summary>
    /// Offsets are measured from the box centre. For example, a 40×20 box puts TopRight at (20,
    /// −10). The default arm is Left.
    /// </summary>
    private static (double X, double Y) HandleOffset(Box box, ResizeHandle handle) => handle switch
    {
        ResizeHandle.TopLeft => (-box.Width / 2, -box.Height / 2),
        ResizeHandle.Top => (0, -box.Height / 2),
        ResizeHandle.TopRight => (box.Width / 2, -box.Height / 2),
        ResizeHandle.Right => (box.Width / 2, 0),
        ResizeHandle.BottomRight => (box.Width / 2, box.Height / 2),
        ResizeHandle.Bottom => (0, box.Height / 2),
        ResizeHandle.BottomLeft => (-box.Width / 2, box.Height / 2),
        _ => (-box.Width / 2, 0),
    };

    private static (double X, double Y) HandlePoint(Box box, ResizeHandle handle, double rotation = 0)
    {
        var (lx, ly) = HandleOffset(box, handle);
        return PortfolioEditing.ToPage(box, rotation, lx, ly);
    }

    private Point RotatePoint(PageElement element)
    {
        var box = PortfolioEditing.BoxOf(element);
        // The knob sits RotateDistance pixels above the centre of the top edge. Because that
        // distance is turned into millimetres, it stays 22 px at any zoom, and it turns with the
        // element.
        var (x, y) = PortfolioEditing.ToPage(box, element.Rotation, 0, -box.Height / 2 - RotateDistance / Scale);
        return ToScreen(x, y);
    }

    /// <summary>The handle under a point: found with a resize handle, or with null for the rotation one.</summary>
    private (bool Found, ResizeHandle? Handle) HandleAt(Point position)
    {
        if (HandleTarget is not { } element) return (false, null);
        // The knob is checked before the resize handles, so it wins where the two overlap.
        if (Near(RotatePoint(element), position)) return (true, null);
        var box = PortfolioEditing.BoxOf(element);
        foreach (var handle in Handles(element))
        {
            var (x, y) = HandlePoint(box, handle, element.Rotation);
            if (Near(ToScreen(x, y), position)) return (true, handle);
        }
        return (false, null);
    }

    /// <summary>
    /// The hit area is a square reaching HandleSize pixels each way, 17 px across.
    /// </summary>
    private static bool Near(Point a, Point b) =>
        Math.Abs(a.X - b.X) <= HandleSize && Math.Abs(a.Y - b.Y) <= HandleSize;

    private Cursor? CursorAt(Point position, DocumentPage page)
    {
        if (HandleAt(position) is (true, var found))
        {
            if (found is not { } resize) return new Cursor(StandardCursorType.Hand);
            // The handle's own axis plus the element's rotation, taken mod 180, picks one of four
            // cursors in 45° sectors. For example, a rotation of 30° on the Right handle gives 30,
            // which falls in the 22.5–67.5 sector and gives TopLeftCorner.
            var angle = (HandleTarget!.Rotation + resize switch
            {
                ResizeHandle.Top or ResizeHandle.Bottom => 90,
                ResizeHandle.TopLeft or ResizeHandle.BottomRight => 45,
                ResizeHandle.TopRight or ResizeHandle.BottomLeft => 135,
                _ => 0,
            }) % 180;
            return new Cursor(angle switch
            {
                < 22.5 or >= 157.5 => StandardCursorType.SizeWestEast,
                < 67.5 => StandardCursorType.TopLeftCorner,
                < 112.5 => StandardCursorType.SizeNorthSouth,
                _ => StandardCursorType.TopRightCorner,
            });
        }
        var (x, y) = ToPage(position);
        // Anything under the pointer within the hit tolerance shows the move cursor.
        return PortfolioEditing.HitAll(page, x, y, SnapPixels / 2 / Scale).Count > 0
            ? new Cursor(StandardCursorType.SizeAll)
            : Cursor.Default;
    }

    public override void Render(DrawingContext context)
    {
        // Transparent, so the whole page takes the pointer.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        if (_editor is null || Page is not { } page)
            return;

        // Every selected element is outlined. Locked ones get the dashed pen.
        foreach (var element in _editor.SelectedElements)
            DrawOutline(context, element, element.Locked ? LockedPen : SelectionPen);

        // Handles are hidden while a move is in progress.
        if (HandleTarget is { } single && _gesture != Gesture.Move)
        {
            var box = PortfolioEditing.BoxOf(single);
            // The stem runs from the centre of the top edge to the rotation knob.
            var (tx, ty) = PortfolioEditing.ToPage(box, single.Rotation, 0, -box.Height / 2);
            var rotate = RotatePoint(single);
            context.DrawLine(SelectionPen, ToScreen(tx, ty), rotate);
            context.DrawEllipse(Brushes.White, SelectionPen, rotate, HandleSize / 2 + 1, HandleSize / 2 + 1);
            foreach (var handle in Handles(single))
            {
                var (x, y) = HandlePoint(box, handle, single.Rotation);
                var center = ToScreen(x, y);
                context.DrawRectangle(Brushes.White, SelectionPen,
                    new Rect(center.X - HandleSize / 2, center.Y - HandleSize / 2, HandleSize, HandleSize));
            }
        }

        foreach (var guide in _guides)
        {
            // Guides cross the whole page, vertically or horizontally, at the snapped position.
            if (guide.Vertical)
                context.DrawLine(GuidePen, ToScreen(guide.Position, 0), ToScreen(guide.Position, page.Height));
            else
                context.DrawLine(GuidePen, ToScreen(0, guide.Position), ToScreen(page.Width, guide.Position));
        }

        if (_marquee is { } marquee)
            context.DrawRectangle(MarqueeFill, MarqueePen, marquee);

        if (_drop is { } drop)
        {
            var (x, y) = ToPage(drop);
            // A picture under the drop point is highlighted with its own rotation. Otherwise a 12
            // px circle marks the spot.
            if (PortfolioEditing.HitAll(page, x, y).OfType<ImageElement>().FirstOrDefault() is { } target)
            {
                using (Rotated(context, target))
                    context.DrawRectangle(DropFill, SelectionPen, ElementRect(target));
            }
            else
            {
                context.DrawEllipse(DropFill, SelectionPen, drop, 12, 12);
            }
        }
    }

    private Rect ElementRect(PageElement element) =>
        new(element.X * Scale, element.Y * Scale, Math.Max(1, element.Width * Scale), Math.Max(1, element.Height * Scale));

    private DrawingContext.PushedState Rotated(DrawingContext context, PageElement element)
    {
        var center = ToScreen(element.X + element.Width / 2, element.Y + element.Height / 2);
        // Rotates about the element's centre in screen pixels: shift the centre to the origin,
        // rotate by the angle in radians, then shift back.
        return context.PushTransform(Matrix.CreateTranslation(-center.X, -center.Y)
            * Matrix.CreateRotation(element.Rotation * Math.PI / 180)
            * Matrix.CreateTranslation(center.X, center.Y));
    }

    private void DrawOutline(DrawingContext context, PageElement element, IPen pen)
    {
        // The rectangle is inflated by 1 px so the outline lies just outside the element's own
        // drawing.
        using (Rotated(context, element))
            context.DrawRectangle(null, pen, ElementRect(element).Inflate(1));
    }
}
