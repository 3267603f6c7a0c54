/*
 * Defines an immutable box with derived edges, centers and an edge-inclusive point test, plus a
 * guide line given by its orientation and position.
 */
namespace RazvojnaMapa.Application.Portfolios;

public readonly record struct Box(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double CenterX => X + Width / 2;
    public double CenterY => Y + Height / 2;
    public bool Contains(double x, double y) => x >= X && x <= Right && y >= Y && y <= Bottom;
}
public readonly record struct SnapGuide(bool Vertical, double Position);
