using SkiaSharp;

namespace RazvojnaMapa.Desktop.Portfolio.Export;

/// <summary>
/// One typeface of a render: the face the layout measured, the glyphs the pages use, and, once
/// <see cref="CreateSubset"/> has run, a face cut down to those glyphs. The subset keeps every
/// glyph's index, so the recorded glyph runs draw with either face.
/// </summary>
internal sealed class FontFace : IDisposable
{
    private readonly SKTypeface _typeface;
    private readonly byte[]? _bytes;
    private readonly int _faceIndex;
    private readonly HashSet<ushort> _glyphs = [];
    private SKTypeface? _subset;

    /// <param name="typeface">the matched face</param>
    /// <param name="bytes">the font file it came from; null when the file could not be read</param>
    /// <param name="faceIndex">the face's index in a collection</param>
    /// <param name="family">the family name it reports</param>
    public FontFace(SKTypeface typeface, byte[]? bytes, int faceIndex, string family)
    {
        _typeface = typeface;
        _bytes = bytes;
        _faceIndex = faceIndex;
        Family = family;
    }

    public string Family { get; }

    /// <summary>The face to draw with: the subset once there is one, else the whole face.</summary>
    public SKTypeface Current => _subset ?? _typeface;

    /// <summary>Records glyphs that a page draws with this face.</summary>
    public void Use(IEnumerable<ushort> glyphs)
    {
        lock (_glyphs) _glyphs.UnionWith(glyphs);
    }

    /// <summary>
    /// Cuts the font file down to the glyphs used. The whole face stays when there is no file,
    /// when it is not a TrueType outline font or its licence forbids subsetting.
    /// </summary>
    public void CreateSubset()
    {
        if (_bytes is null || _subset is not null) return;
        byte[]? subset;
        lock (_glyphs) subset = _glyphs.Count == 0 ? null : FontSubset.Create(_bytes, _faceIndex, _glyphs);
        if (subset is null) return;
        using var data = SKData.CreateCopy(subset);
        _subset = SKTypeface.FromData(data);
    }

    public void Dispose()
    {
        _subset?.Dispose();
        _typeface.Dispose();
    }
}
