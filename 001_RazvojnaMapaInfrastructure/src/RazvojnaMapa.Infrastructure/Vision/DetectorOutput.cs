/*
 * Decodes raw face and person detector tensors into detection boxes. Each grid cell or anchor gets
 * a confidence, and low scores are dropped. The box is rebuilt in model-input pixels, and
 * ImageLetterbox.Project turns it into normalized frame coordinates. The survivors go through
 * greedy overlap suppression, which returns them sorted left to right.
 */
using RazvojnaMapa.Application.Documentation;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace RazvojnaMapa.Infrastructure.Vision;

// Converts detector tensors into normalized original-frame detections.
internal static class DetectorOutput
{
    /// <summary>
    /// Faces expects tensors in this order: scores, objectness and boxes at index s, s+3 and s+6
    /// for strides 8, 16 and 32. The kps entries are counted but never read.
    /// </summary>
    internal static readonly string[] YuNetOutputs = ["cls_8", "cls_16", "cls_32", "obj_8", "obj_16", "obj_32", "bbox_8", "bbox_16", "bbox_32", "kps_8", "kps_16", "kps_32"];
    /// <summary>
    /// The geometric mean of class and objectness scores must reach this. For example, 0.9 and 0.64
    /// give sqrt(0.576) ≈ 0.76, so the box is kept.
    /// </summary>
    internal const float ScoreThreshold = 0.75f;
    /// <summary>
    /// Suppress drops a box whose intersection-over-union with an already kept box exceeds this.
    /// </summary>
    internal const float OverlapThreshold = 0.3f;

    public static IReadOnlyList<DetectionBox> Faces(Tensor<float>[] tensors, ImageLetterbox map, int edge = 640) =>
        Faces(tensors, map, edge, edge);

    public static IReadOnlyList<DetectionBox> Faces(Tensor<float>[] tensors, ImageLetterbox map, int width, int height)
    {
        if (tensors.Length != 12) throw new InvalidDataException("Unexpected YuNet output count.");
        // Each stride must divide both sides so the grid sizes below are whole numbers. At
        // 640x640, stride 8 gives 80 columns and 6400 cells.
        if (width <= 0 || height <= 0 || width % 32 != 0 || height % 32 != 0)
            throw new InvalidDataException("Unsupported YuNet input size.");
        var candidates = new List<DetectionBox>();
        var strides = new[] { 8, 16, 32 };
        for (var s = 0; s < strides.Length; s++)
        {
            var stride = strides[s]; var columns = width / stride; var count = columns * (height / stride);
            var scores = Values(tensors[s], count); var objects = Values(tensors[s + 3], count);
            var boxes = Values(tensors[s + 6], count * 4);
            for (var i = 0; i < count; i++)
            {
                var confidence = MathF.Sqrt(Math.Clamp(scores[i], 0, 1) * Math.Clamp(objects[i], 0, 1));
                if (!float.IsFinite(confidence) || confidence < ScoreThreshold) continue;
                // Box values are centre offsets in cells plus log sizes. With stride 8 and 80
                // columns, i = 85 is column 5, row 1, and a width value of 0 gives an 8-pixel box.
                var boxWidth = MathF.Exp(boxes[4*i+2]) * stride; var boxHeight = MathF.Exp(boxes[4*i+3]) * stride;
                var left = (i % columns + boxes[4*i]) * stride - boxWidth / 2;
                var top = (i / columns + boxes[4*i+1]) * stride - boxHeight / 2;
                var projected = map.Project(left, top, boxWidth, boxHeight, confidence);
                if (projected is not null) candidates.Add(projected);
            }
        }
        return Suppress(candidates);
    }

    public static IReadOnlyList<DetectionBox> Persons(Tensor<float>[] tensors, ImageLetterbox map)
    {
        if (tensors.Length != 2) throw new InvalidDataException("Unexpected MediaPipe output count.");
        // The two outputs are told apart by length: 2254 = 28·28·2 + 14·14·2 + 7·7·6 anchors, and
        // 27048 holds twelve values per anchor.
        var scores = tensors.SingleOrDefault(t => t.Length == 2254) ?? throw new InvalidDataException("Missing MediaPipe scores.");
        var boxes = tensors.SingleOrDefault(t => t.Length == 27048) ?? throw new InvalidDataException("Missing MediaPipe boxes.");
        var scoreValues = Values(scores, 2254); var boxValues = Values(boxes, 27048);
        var candidates = new List<DetectionBox>(); var index = 0;
        // The loop order (layer, row, column, anchor) must match the flat score and box layout,
        // because index advances once per anchor.
        foreach (var layer in new[] { (Cells: 28, Anchors: 2), (Cells: 14, Anchors: 2), (Cells: 7, Anchors: 6) })
            for (var y = 0; y < layer.Cells; y++)
                for (var x = 0; x < layer.Cells; x++)
                    for (var a = 0; a < layer.Anchors; a++)
                    {
                        var raw = scoreValues[index]; index++;
                        // A negative logit means a sigmoid below 0.5, so the anchor is skipped;
                        // NaN is skipped here too.
                        if (!float.IsFinite(raw) || raw < 0) continue;
                        var confidence = 1 / (1 + MathF.Exp(-raw));
                        // Index was already advanced, so index - 1 is this anchor. The first four
                        // values act as centre offset and size in 224-pixel input space.
                        var box = boxValues[((index - 1) * 12)..(index * 12)];
                        var anchorX = (x + 0.5f) * 224 / layer.Cells; var anchorY = (y + 0.5f) * 224 / layer.Cells;
                        var projected = map.Project(anchorX + box[0] - box[2] / 2, anchorY + box[1] - box[3] / 2, box[2], box[3], confidence);
                        if (projected is not null) candidates.Add(projected);
                    }
        return Suppress(candidates);
    }

    private static ReadOnlySpan<float> Values(Tensor<float> tensor, int count)
    {
        if (tensor.Length != count) throw new InvalidDataException("Unexpected detector output shape.");
        // Dense tensors are sliced in place; other tensors are copied to an array first.
        return tensor is DenseTensor<float> dense ? dense.Buffer.Span[..count] : tensor.ToArray();
    }

    internal static List<DetectionBox> Suppress(List<DetectionBox> candidates)
    {
        var kept = new List<DetectionBox>();
        // Candidates are visited by falling confidence, capped at 256, so a lower-scored box is
        // dropped when it overlaps any kept one.
        foreach (var candidate in candidates.OrderByDescending(box => box.Confidence).Take(256))
            if (kept.All(box => Overlap(box, candidate) <= OverlapThreshold)) kept.Add(candidate);
        // Output is ordered by box centre x, then top edge, not by confidence.
        return kept.OrderBy(box => box.X + box.Width / 2).ThenBy(box => box.Y).ToList();
    }

    internal static float Overlap(DetectionBox a, DetectionBox b)
    {
        var left = Math.Max(0, Math.Min(a.X + a.Width, b.X + b.Width) - Math.Max(a.X, b.X));
        var top = Math.Max(0, Math.Min(a.Y + a.Height, b.Y + b.Height) - Math.Max(a.Y, b.Y));
        var intersection = left * top;
        var union = a.Width * a.Height + b.Width * b.Height - intersection;
        // Intersection over union; a pair with no positive union gives 0.
        return union <= 0 ? 0 : intersection / union;
    }
}
