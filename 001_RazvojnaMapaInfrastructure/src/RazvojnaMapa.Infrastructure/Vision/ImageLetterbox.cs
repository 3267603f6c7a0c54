/*
 * Maps a model-input box back to 0..1 frame coordinates by removing the pad offset and dividing by
 * the image area's size.
 */
using RazvojnaMapa.Application.Documentation;

namespace RazvojnaMapa.Infrastructure.Vision;

// Inverts the resize/pad transform of a model input. Non-finite or empty boxes yield null.
internal readonly record struct ImageLetterbox(float X, float Y, float Width, float Height)
{
    public DetectionBox? Project(float left, float top, float width, float height, float confidence)
    {
        // With X=0, Y=80, Width=640, Height=480, a 64x48 box at (320, 320) gives x 0.5, y 0.5,
        // size 0.1 by 0.1.
        var x = Math.Clamp((left - X) / Width, 0, 1); var y = Math.Clamp((top - Y) / Height, 0, 1);
        var right = Math.Clamp((left + width - X) / Width, 0, 1); var bottom = Math.Clamp((top + height - Y) / Height, 0, 1);
        return float.IsFinite(left) && float.IsFinite(top) && float.IsFinite(width) && float.IsFinite(height) && float.IsFinite(confidence) && right > x && bottom > y
            ? new DetectionBox(x, y, right - x, bottom - y, confidence)
            : null;
    }
}
