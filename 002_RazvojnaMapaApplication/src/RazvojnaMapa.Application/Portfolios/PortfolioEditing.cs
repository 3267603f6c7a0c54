
/*
 * Page-element geometry and edit operations: hit tests done in each element's unrotated local
 * frame, rotated bounding boxes, handle resizing that keeps the opposite point fixed, pointer
 * rotation, and edge snapping for moves. The mutating operations change page.Elements in place,
 * and its order is the stacking order: Front appends to the end and HitAll searches from the end,
 * so the last element is on top. Move, Align, Distribute and Delete skip locked elements, while
 * Reorder, MoveLayer and Duplicate go by ids alone. Coordinates written back are rounded to two
 * decimals.
 */
namespace RazvojnaMapa.Application.Portfolios;

/// <summary>
/// Geometrija in logika drobne uredniške mize.
/// </summary>
public static class PortfolioEditing
{
    /// <summary>
    /// Lower bound Resize puts on a new width or height, so dragging a handle past the opposite
    /// edge can't collapse or invert the box.
    /// </summary>
    public const double MinimumSize = 2;
    /// <summary>
    /// Added to both X and Y of every copy made by Duplicate, so copies don't sit exactly on their
    /// originals.
    /// </summary>
    public const double CopyOffset = 5;

    public static Box BoxOf(PageElement element)
        => new(element.X, element.Y, element.Width, element.Height);

    /// <summary>
    /// Axis-aligned box around the element rotated about its own center: width is W·|cos|+H·|sin|,
    /// and height is found the same way. For example, 100×50 at 90 degrees gives a 50×100 box on
    /// the same center. Any multiple of 360, negative ones included, returns the plain box.
    /// </summary>
    public static Box VisualBounds(PageElement element)
    {
        if (element.Rotation % 360 == 0) return BoxOf(element);
        var radians = element.Rotation * Math.PI / 180;
        var cos = Math.Abs(Math.Cos(radians));
        var sin = Math.Abs(Math.Sin(radians));
        var width = element.Width * cos + element.Height * sin;
        var height = element.Width * sin + element.Height * cos;
        var cx = element.X + element.Width / 2;
        var cy = element.Y + element.Height / 2;
        return new Box(cx - width / 2, cy - height / 2, width, height);
    }

    /// <summary>
    /// Starts from inverted extremes so the first box sets every bound; with no boxes x1 stays
    /// above x2 and default(Box) is returned instead of an inverted box.
    /// </summary>
    public static Box Union(IEnumerable<Box> boxes)
    {
        var x1 = double.MaxValue;
        var y1 = double.MaxValue;
        var x2 = double.MinValue;
        var y2 = double.MinValue;
        foreach (var box in boxes)
        {
            x1 = Math.Min(x1, box.X);
            y1 = Math.Min(y1, box.Y);
            x2 = Math.Max(x2, box.Right);
            y2 = Math.Max(y2, box.Bottom);
        }
        return x1 > x2 ? default : new Box(x1, y1, x2 - x1, y2 - y1);
    }

    /// <summary>
    /// The point is moved into the element's local frame (origin at center, rotation undone), so a
    /// rotated rectangle reduces to comparing against half sizes grown by tolerance. A Line shape
    /// is instead the diagonal from the box's top-left to bottom-right corner: the point is
    /// projected onto it, clamped to the segment, and hits within max(tolerance, 1.5), so a thin
    /// line is still hit with zero tolerance.
    /// </summary>
    public static bool Hit(PageElement element, double x, double y, double tolerance = 0)
    {
        var local = ToLocal(element, x, y);
        var halfWidth = element.Width / 2 + tolerance;
        var halfHeight = element.Height / 2 + tolerance;
        if (element is ShapeElement shape && shape.Shape == ShapeKind.Line)
        {
            var x1 = -element.Width / 2;
            var y1 = -element.Height / 2;
            var x2 = element.Width / 2;
            var y2 = element.Height / 2;
            var length = (x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1);
            // length is the squared segment length; a zero-length line uses ratio 0 and measures
            // to its single point instead of dividing by zero.
            var ratio = length == 0 ? 0 : Math.Clamp(((local.X - x1) * (x2 - x1) + (local.Y - y1) * (y2 - y1)) / length, 0, 1);
            var dx = local.X - (x1 + ratio * (x2 - x1));
            var dy = local.Y - (y1 + ratio * (y2 - y1));
            return Math.Sqrt(dx * dx + dy * dy) <= Math.Max(tolerance, 1.5);
        }
        return Math.Abs(local.X) <= halfWidth && Math.Abs(local.Y) <= halfHeight;
    }

    /// <summary>
    /// Reversing the list puts the topmost element first. Hidden elements are never returned, and
    /// locked ones only with includeLocked.
    /// </summary>
    public static IReadOnlyList<PageElement> HitAll(DocumentPage page, double x, double y, double tolerance = 0, bool includeLocked = false)
    {
        var result = new List<PageElement>();
        result.AddRange(page.Elements.AsEnumerable().Reverse().Where(element => element.Visible && (includeLocked || !element.Locked) && Hit(element, x, y, tolerance)));
        return result.AsReadOnly();
    }

    /// <summary>
    /// Inverse of ToPage for the element's box and rotation: subtract the center, then rotate by
    /// -Rotation.
    /// </summary>
    public static (double X, double Y) ToLocal(PageElement element, double x, double y)
    {
        var cx = element.X + element.Width / 2;
        var cy = element.Y + element.Height / 2;
        var radians = -element.Rotation * Math.PI / 180;
        var dx = x - cx;
        var dy = y - cy;
        return (dx * Math.Cos(radians) - dy * Math.Sin(radians), dx * Math.Sin(radians) + dy * Math.Cos(radians));
    }

    /// <summary>
    /// Rotates a local offset by rotation and adds the box center; Resize passes a zero box to
    /// rotate a bare vector.
    /// </summary>
    public static (double X, double Y) ToPage(Box box, double rotation, double lx, double ly)
    {
        var radians = rotation * Math.PI / 180;
        return (box.CenterX + lx * Math.Cos(radians) - ly * Math.Sin(radians), box.CenterY + lx * Math.Sin(radians) + ly * Math.Cos(radians));
    }

    /// <summary>
    /// The drag is rotated into the element's own axes. Each handle gives signs per axis: -1 moves
    /// the left/top edge, 1 the right/bottom edge, and 0 leaves that axis alone; the default arm
    /// covers Left. The point opposite the handle stays fixed in page coordinates, and the new
    /// center lies half the new size away from it along the handle's direction. For example, an
    /// unrotated 0,0,100,50 box dragged by BottomRight with dx 20 and dy 10 becomes 0,0,120,60.
    /// </summary>
    public static Box Resize(Box box, double rotation, ResizeHandle handle, double dx, double dy, bool keepRatio)
    {
        var radians = -rotation * Math.PI / 180;
        var localDx = dx * Math.Cos(radians) - dy * Math.Sin(radians);
        var localDy = dx * Math.Sin(radians) + dy * Math.Cos(radians);
        var (signX, signY) = handle switch
        {
            ResizeHandle.TopLeft => (-1, -1),
            ResizeHandle.Top => (0, -1),
            ResizeHandle.TopRight => (1, -1),
            ResizeHandle.Right => (1, 0),
            ResizeHandle.BottomRight => (1, 1),
            ResizeHandle.Bottom => (0, 1),
            ResizeHandle.BottomLeft => (-1, 1),
            _ => (-1, 0),
        };
        var width = Math.Max(MinimumSize, box.Width + signX * localDx);
        var height = Math.Max(MinimumSize, box.Height + signY * localDy);
        // Ratio is kept only on corner handles, and the larger scale wins so the box reaches the
        // pointer: 100×50 dragged to 120×55 scales by 1.2 to 120×60.
        if (keepRatio && signX != 0 && signY != 0 && box.Width > 0 && box.Height > 0)
        {
            var factor = Math.Max(width / box.Width, height / box.Height);
            width = Math.Max(MinimumSize, box.Width * factor);
            height = Math.Max(MinimumSize, box.Height * factor);
        }
        // Restores the untouched dimension exactly, even a size below MinimumSize that the Max
        // above would have raised.
        if (signX == 0) width = box.Width;
        if (signY == 0) height = box.Height;
        var anchor = ToPage(box, rotation, -signX * box.Width / 2, -signY * box.Height / 2);
        var centerShift = ToPage(new Box(0, 0, 0, 0), rotation, signX * width / 2, signY * height / 2);
        var cx = anchor.X + centerShift.X;
        var cy = anchor.Y + centerShift.Y;
        return new Box(cx - width / 2, cy - height / 2, width, height);
    }

    public static double RotationTowards(Box box, double x, double y, bool snap)
    {
        // Adding 90 makes a pointer at the same X as the center but with smaller Y give 0 degrees.
        var degrees = Math.Atan2(y - box.CenterY, x - box.CenterX) * 180 / Math.PI + 90;
        degrees = Normalize(degrees);
        // Snap rounds to 15-degree steps; otherwise angles within 2.5 of a cardinal are pulled
        // onto it, so 358.9 becomes 360 and normalizes to 0.
        if (snap) return Normalize(Math.Round(degrees / 15) * 15);
        foreach (var cardinal in new[] { 0, 90, 180, 270, 360 })
            if (Math.Abs(degrees - cardinal) < 2.5) degrees = Normalize(cardinal);
        return degrees;
    }

    /// <summary>
    /// Result lies in [0, 360) with two decimals; the last % 360 is needed because rounding can
    /// reach 360, as when -0.001 becomes 359.999 and then 360.00, which ends as 0.
    /// </summary>
    public static double Normalize(double degrees)
    {
        degrees %= 360;
        if (degrees < 0) degrees += 360;
        return Math.Round(degrees, 2) % 360;
    }

    /// <summary>
    /// Targets are the page's edges and center plus the near edge, center and far edge of every
    /// visible, non-excluded element's rotated bounds; locked elements count. The moving box's
    /// three lines after the proposed delta are checked, and on each axis on its own the nearest
    /// target within threshold adjusts the delta so that line lands exactly on it and adds a guide,
    /// with true marking the x axis. The result has zero, one or two guides.
    /// </summary>
    public static (double DX, double DY, IReadOnlyList<SnapGuide> Guides) Snap(
        DocumentPage page,
        Box moving,
        IReadOnlyCollection<Guid> exclude,
        double dx,
        double dy,
        double threshold)
    {
        var xTargets = new List<double> { 0, page.Width / 2, page.Width };
        var yTargets = new List<double> { 0, page.Height / 2, page.Height };
        foreach (var element in page.Elements)
        {
            if (!element.Visible || exclude.Contains(element.Id)) continue;
            var box = VisualBounds(element);
            xTargets.AddRange([box.X, box.CenterX, box.Right]);
            yTargets.AddRange([box.Y, box.CenterY, box.Bottom]);
        }
        var guides = new List<SnapGuide>();
        var x = Best(xTargets, [moving.X + dx, moving.CenterX + dx, moving.Right + dx], threshold);
        if (x is not null) { dx += x.Value.Delta; guides.Add(new SnapGuide(true, x.Value.Value)); }
        var y = Best(yTargets, [moving.Y + dy, moving.CenterY + dy, moving.Bottom + dy], threshold);
        if (y is not null) { dy += y.Value.Delta; guides.Add(new SnapGuide(false, y.Value.Value)); }
        return (dx, dy, guides);
    }

    /// <summary>
    /// Checks every target against every edge; the strict &lt; keeps the first of equal distances,
    /// so page targets win ties. For example, threshold 5, edge 98 and target 100 give delta 2 and
    /// value 100.
    /// </summary>
    private static (double Delta, double Value)? Best(List<double> targets, double[] edges, double threshold)
    {
        (double Delta, double Value)? best = null;
        foreach (var target in targets)
            foreach (var edge in edges)
            {
                var delta = target - edge;
                if (Math.Abs(delta) <= threshold && (best is null || Math.Abs(delta) < Math.Abs(best.Value.Delta)))
                    best = (delta, target);
            }
        return best;
    }

    public static void Move(DocumentPage page, IReadOnlyCollection<Guid> ids, double dx, double dy)
    {
        foreach (var element in Editable(page, ids))
        {
            element.X = Math.Round(element.X + dx, 2);
            element.Y = Math.Round(element.Y + dy, 2);
        }
    }

    /// <summary>
    /// One element aligns to the page, several to the union of their rotated bounds. Shifting X and
    /// Y moves the rotated bounds by the same amount because rotation is about the center. Moves
    /// under 0.005 are skipped as no change at two-decimal rounding, and the result reports whether
    /// anything moved.
    /// </summary>
    public static bool Align(DocumentPage page, IReadOnlyCollection<Guid> ids, AlignMode mode)
    {
        var items = Editable(page, ids).ToList();
        if (items.Count == 0) return false;
        var area = items.Count == 1 ? new Box(0, 0, page.Width, page.Height) : Union(items.Select(VisualBounds));
        var changed = false;
        foreach (var element in items)
        {
            var box = VisualBounds(element);
            var (dx, dy) = mode switch
            {
                AlignMode.Left => (area.X - box.X, 0d),
                AlignMode.CenterH => (area.CenterX - box.CenterX, 0d),
                AlignMode.Right => (area.Right - box.Right, 0d),
                AlignMode.Top => (0d, area.Y - box.Y),
                AlignMode.CenterV => (0d, area.CenterY - box.CenterY),
                _ => (0d, area.Bottom - box.Bottom),
            };
            if (Math.Abs(dx) < 0.005 && Math.Abs(dy) < 0.005) continue;
            element.X = Math.Round(element.X + dx, 2);
            element.Y = Math.Round(element.Y + dy, 2);
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Elements are sorted by bounds center on the axis; the first and last keep their places, and
    /// the span minus the summed sizes is split into equal gaps. For example, x 0, 20 and 90, each
    /// 10 wide, give span 100, sizes 30 and gap 35, so the middle moves to 45. Overlapping inputs
    /// can give a negative gap.
    /// </summary>
    public static bool Distribute(DocumentPage page, IReadOnlyCollection<Guid> ids, bool horizontal)
    {
        var items = Editable(page, ids).OrderBy(element => horizontal ? VisualBounds(element).CenterX : VisualBounds(element).CenterY).ToList();
        if (items.Count < 3) return false;
        var boxes = items.Select(VisualBounds).ToList();
        var start = horizontal ? boxes[0].X : boxes[0].Y;
        var end = horizontal ? boxes[^1].Right : boxes[^1].Bottom;
        var sizes = boxes.Sum(box => horizontal ? box.Width : box.Height);
        var gap = (end - start - sizes) / (items.Count - 1);
        var cursor = start;
        var changed = false;
        for (var index = 0; index < items.Count; index++)
        {
            var delta = cursor - (horizontal ? boxes[index].X : boxes[index].Y);
            if (Math.Abs(delta) >= 0.005)
            {
                if (horizontal) items[index].X = Math.Round(items[index].X + delta, 2);
                else items[index].Y = Math.Round(items[index].Y + delta, 2);
                changed = true;
            }
            cursor += (horizontal ? boxes[index].Width : boxes[index].Height) + gap;
        }
        return changed;
    }

    /// <summary>
    /// Front and Back move the selection as one block and keep its relative order. Forward and
    /// Backward swap a selected element with a neighbor only when that neighbor isn't selected, so
    /// a selected block already at the end stays put. Forward scans from the top down so an element
    /// moved up isn't visited again. The result compares id order, not element count.
    /// </summary>
    public static bool Reorder(DocumentPage page, IReadOnlyCollection<Guid> ids, LayerMove move)
    {
        var elements = page.Elements;
        var before = elements.Select(element => element.Id).ToList();
        var selected = elements.Where(element => ids.Contains(element.Id)).ToList();
        if (selected.Count == 0) return false;
        switch (move)
        {
            case LayerMove.Front:
                elements.RemoveAll(element => ids.Contains(element.Id));
                elements.AddRange(selected);
                break;
            case LayerMove.Back:
                elements.RemoveAll(element => ids.Contains(element.Id));
                elements.InsertRange(0, selected);
                break;
            case LayerMove.Forward:
                for (var index = elements.Count - 2; index >= 0; index--)
                    if (ids.Contains(elements[index].Id) && !ids.Contains(elements[index + 1].Id))
                        (elements[index], elements[index + 1]) = (elements[index + 1], elements[index]);
                break;
            default:
                for (var index = 1; index < elements.Count; index++)
                    if (ids.Contains(elements[index].Id) && !ids.Contains(elements[index - 1].Id))
                        (elements[index], elements[index - 1]) = (elements[index - 1], elements[index]);
                break;
        }
        return !before.SequenceEqual(elements.Select(element => element.Id));
    }

    /// <summary>
    /// Clamping lets an out-of-range index mean top or bottom, and after removal, inserting at the
    /// clamped index leaves the element at exactly that position.
    /// </summary>
    public static bool MoveLayer(DocumentPage page, Guid id, int index)
    {
        var source = page.Elements.FindIndex(element => element.Id == id);
        if (source < 0) return false;
        index = Math.Clamp(index, 0, page.Elements.Count - 1);
        if (index == source) return false;
        var element = page.Elements[source];
        page.Elements.RemoveAt(source);
        page.Elements.Insert(index, element);
        return true;
    }

    public static IReadOnlyList<PageElement> Duplicate(DocumentPage page, IReadOnlyCollection<Guid> ids)
        => Paste(page, page.Elements.Where(element => ids.Contains(element.Id)).ToList(), CopyOffset);

    /// <summary>
    /// Each copy is unlocked, shifted by offset and clamped so its X/Y origin stays between minus
    /// half its size and the page size minus half its size. For example, on a 200-wide page a
    /// 40-wide copy at X 190 with offset 5 clamps to 180. Copies are appended on top in input order
    /// and returned.
    /// </summary>
    public static IReadOnlyList<PageElement> Paste(DocumentPage page, IReadOnlyList<PageElement> elements, double offset)
    {
        var result = new List<PageElement>();
        foreach (var original in elements)
        {
            var copy = original.Clone();
            copy.Locked = false;
            copy.X = Math.Round(Math.Clamp(copy.X + offset, -copy.Width / 2, page.Width - copy.Width / 2), 2);
            copy.Y = Math.Round(Math.Clamp(copy.Y + offset, -copy.Height / 2, page.Height - copy.Height / 2), 2);
            result.Add(copy);
        }
        page.Elements.AddRange(result);
        return result;
    }

    /// <summary>
    /// Returns how many elements were removed; locked ones stay.
    /// </summary>
    public static int Delete(DocumentPage page, IReadOnlyCollection<Guid> ids)
        => page.Elements.RemoveAll(element => ids.Contains(element.Id) && !element.Locked);

    public static void MarkEdited(PageElement element)
    {
        // Replaces a binding that is not yet overridden with a copy marked Overridden; a null or
        // already overridden binding is left as it is.
        if (element.Binding is { Overridden: false } binding) element.Binding = binding with { Overridden = true };
    }

    /// <summary>
    /// Works in 0–1 units: zoom is clamped to 1–5, so the square's side is 1/zoom, and the focus is
    /// its center, clamped to keep the square inside. For example, zoom 2 with focus 0.9, 0.5 gives
    /// x 0.5, y 0.25 and size 0.5.
    /// </summary>
    public static CropRect Crop(double zoom, double focusX, double focusY)
    {
        zoom = Math.Clamp(zoom, 1, 5);
        var size = 1 / zoom;
        var x = Math.Clamp(focusX - size / 2, 0, 1 - size);
        var y = Math.Clamp(focusY - size / 2, 0, 1 - size);
        return new CropRect(Math.Round(x, 4), Math.Round(y, 4), Math.Round(size, 4), Math.Round(size, 4));
    }

    /// <summary>
    /// Listed, unlocked elements in page order; ids not on the page are ignored.
    /// </summary>
    private static IEnumerable<PageElement> Editable(DocumentPage page, IReadOnlyCollection<Guid> ids)
        => page.Elements.Where(element => ids.Contains(element.Id) && !element.Locked);
}
