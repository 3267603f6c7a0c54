using System.Buffers.Binary;

namespace RazvojnaMapa.Desktop.Portfolio.Export;

/// <summary>
/// Subsetting of TrueType fonts (glyf+loca outlines) for PDF embedding. The input is the font
/// bytes (TTF or TTC, selected by face index). Only the tables listed in <see cref="Kept"/> are
/// carried over; glyf and loca are rebuilt to hold just the requested glyphs and the composite
/// components they reference, and the table checksums are recomputed.
/// </summary>
internal static class FontSubset
{
    private const ushort RestrictedLicense = 2;
    private const ushort NoSubsetting = 256;
    private const ushort BitmapOnly = 512;

    /// <summary>
    /// Embedding license bits (fsType of the OS/2 table);
    /// 0 when the table is missing or shorter than 10 bytes.
    /// </summary>
    /// <param name="font">bytes of the font file (TTF/TTC)</param>
    /// <param name="faceIndex">face index within a TTC collection; must be 0 for plain TTF files</param>
    public static ushort EmbeddingFlags(byte[] font, int faceIndex)
    {
        var tables = Tables(font, faceIndex);
        if (tables is null || !tables.TryGetValue("OS/2", out var os2) || os2.Length < 10) return 0;
        // fsType sits at offset 8 of the OS/2 table.
        return BinaryPrimitives.ReadUInt16BigEndian(font.AsSpan(os2.Offset + 8, 2));
    }

    /// <param name="font">bytes of the font file (TTF/TTC)</param>
    /// <param name="faceIndex">0-based face index inside a TTC collection; must be 0 for plain TTF files</param>
    /// <param name="glyphs">glyph indexes to keep; glyph 0 (notdef) is always kept</param>
    /// <returns>subset TrueType font, or null for CFF fonts, restricted licenses or malformed data</returns>
    public static byte[] Create(byte[] font, int faceIndex, IReadOnlySet<ushort> glyphs)
    {
        // Out-of-range span slicing throws ArgumentOutOfRangeException, which the filter below
        // catches as an ArgumentException.
        try
        {
            var tables = Tables(font, faceIndex);
            if (tables is null || !tables.TryGetValue("glyf", out var glyf)
                || !tables.TryGetValue("loca", out var loca)
                || !tables.TryGetValue("head", out var head)
                || !tables.TryGetValue("maxp", out var maxp)
                || head.Length < 54 || maxp.Length < 6)
            {
                return null; // CFF fonts — not our subsetting target
            }
            if ((EmbeddingFlags(font, faceIndex) & (RestrictedLicense | BitmapOnly | NoSubsetting)) != 0) return null;
            // head.indexToLocFormat sits at offset 50; 1 means long (32-bit) loca offsets.
            var longLoca = BinaryPrimitives.ReadInt16BigEndian(font.AsSpan(head.Offset + 50, 2)) == 1;
            // maxp.numGlyphs sits at offset 4.
            var glyphCount = BinaryPrimitives.ReadUInt16BigEndian(font.AsSpan(maxp.Offset + 4, 2));
            // loca holds glyphCount + 1 offsets; for 100 glyphs in short format that is 202 bytes.
            if (loca.Length < (glyphCount + 1) * (longLoca ? 4 : 2)) return null;
            // Short loca entries store offset / 2, hence the doubling.
            ulong GlyphOffset(int glyph) => longLoca
                ? BinaryPrimitives.ReadUInt32BigEndian(font.AsSpan(loca.Offset + glyph * 4, 4))
                : (ulong)BinaryPrimitives.ReadUInt16BigEndian(font.AsSpan(loca.Offset + glyph * 2, 2)) * 2;

            // closure — requested glyphs plus every component referenced by composite glyphs
            var kept = new HashSet<int> { 0 };
            // Glyph ids at or beyond numGlyphs are dropped silently.
            var pending = new Stack<int>(glyphs.Where(glyph => glyph < glyphCount).Select(glyph => (int)glyph));
            while (pending.Count > 0)
            {
                var glyph = pending.Pop();
                // Glyph 0 is already in kept, so Add fails for it; the extra test still lets a
                // requested glyph 0 be scanned for components, while any other repeated glyph is
                // skipped.
                if (!kept.Add(glyph) && glyph != 0) continue;
                var from = GlyphOffset(glyph);
                var to = GlyphOffset(glyph + 1);
                // Empty glyphs, data shorter than the 10-byte header and data past the end of the
                // file contribute no components.
                if (to <= from || to - from < 10 || (ulong)glyf.Offset + to > (ulong)font.Length) continue;
                var data = font.AsSpan(glyf.Offset + (int)from, (int)(to - from));
                // A negative numberOfContours marks a composite glyph; its component records start
                // after the 10-byte glyph header.
                if (BinaryPrimitives.ReadInt16BigEndian(data) >= 0) continue; // simple glyph
                for (var at = 10; at + 4 <= data.Length;)
                {
                    var flags = BinaryPrimitives.ReadUInt16BigEndian(data[at..]);
                    var component = BinaryPrimitives.ReadUInt16BigEndian(data[(at + 2)..]);
                    if (component < glyphCount && !kept.Contains(component)) pending.Push(component);
                    // Each record has 4 bytes of flags and glyph index. Bit 0 makes the two
                    // arguments words (4 bytes), otherwise bytes (2 bytes).
                    at += 4 + ((flags & 1) != 0 ? 4 : 2);
                    // Bit 3 adds one F2Dot14 scale (2 bytes), bit 6 separate x and y scales (4
                    // bytes), bit 7 a 2x2 matrix (8 bytes).
                    if ((flags & 8) != 0) at += 2;
                    else if ((flags & 64) != 0) at += 4;
                    else if ((flags & 128) != 0) at += 8;
                    // Bit 5 (more components) is clear on the last record.
                    if ((flags & 32) == 0) break;
                }
            }

            // glyf/loca rebuild
            using var newGlyf = new MemoryStream();
            // loca is always rebuilt in the long format, so head.indexToLocFormat is forced to 1
            // below to match.
            var newLoca = new byte[(glyphCount + 1) * 4];
            for (var glyph = 0; glyph < glyphCount; glyph++)
            {
                // Dropped glyphs get a zero-length entry (same offset as the next glyph), so glyph
                // ids stay unchanged and cmap, hmtx and the shaped runs remain valid without
                // renumbering.
                BinaryPrimitives.WriteUInt32BigEndian(newLoca.AsSpan(glyph * 4), (uint)newGlyf.Length);
                if (!kept.Contains(glyph)) continue;
                var from = GlyphOffset(glyph);
                var to = GlyphOffset(glyph + 1);
                if (to <= from || (ulong)glyf.Offset + to > (ulong)font.Length) continue;
                // Each kept glyph is padded to 4 bytes so every loca offset stays 4-aligned.
                newGlyf.Write(font, glyf.Offset + (int)from, (int)(to - from));
                while (newGlyf.Length % 4 != 0) newGlyf.WriteByte(0);
            }
            BinaryPrimitives.WriteUInt32BigEndian(newLoca.AsSpan(glyphCount * 4), (uint)newGlyf.Length);

            // Ordinal ordering sorts tags by byte value, as the table directory requires, e.g.
            // "OS/2" before "cmap".
            var output = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (var (id, table) in tables)
            {
                if (!Kept.Contains(id)) continue;
                output[id] = id switch
                {
                    "glyf" => newGlyf.ToArray(),
                    "loca" => newLoca,
                    _ => font.AsSpan(table.Offset, table.Length).ToArray(),
                };
            }
            // head is present because it was required above, and this array is a copy, so the
            // input font is not modified.
            var headCopy = output["head"];
            BinaryPrimitives.WriteInt16BigEndian(headCopy.AsSpan(50), 1); // indexToLocFormat long
            // The field must be zero while the checksums are computed in Write.
            BinaryPrimitives.WriteUInt32BigEndian(headCopy.AsSpan(8), 0); // checksumAdjustment, recompute later
            return Write(output);
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or InvalidOperationException)
        {
            return null; // malformed font data
        }
    }

    /// <summary>
    /// Reads the table directory of one face. For TTC collections the face index must be
    /// in [0, numFonts); plain fonts accept only face index 0.
    /// </summary>
    private static Dictionary<string, Table> Tables(byte[] font, int faceIndex)
    {
        if (font.Length < 12) return null;
        var offsetTable = 0;
        if (font.AsSpan(0, 4).SequenceEqual("ttcf"u8))
        {
            var numFonts = BinaryPrimitives.ReadUInt32BigEndian(font.AsSpan(8, 4));
            // faceIndex is checked for negativity first, so the comparison with the unsigned
            // numFonts cannot wrap.
            if (faceIndex < 0 || faceIndex >= numFonts || 12 + faceIndex * 4 + 4 > font.Length) return null;
            offsetTable = (int)BinaryPrimitives.ReadUInt32BigEndian(font.AsSpan(12 + faceIndex * 4, 4));
        }
        else if (faceIndex != 0) return null;
        var version = BinaryPrimitives.ReadUInt32BigEndian(font.AsSpan(offsetTable, 4));
        if (version != 0x00010000 && version != 0x74727565) return null; // TrueType signature or 'true'
        var count = BinaryPrimitives.ReadUInt16BigEndian(font.AsSpan(offsetTable + 4, 2));
        var tables = new Dictionary<string, Table>(StringComparer.Ordinal);
        for (var i = 0; i < count; i++)
        {
            var at = offsetTable + 12 + i * 16;
            if (at + 16 > font.Length) return null;
            var id = System.Text.Encoding.ASCII.GetString(font, at, 4);
            var offset = (int)BinaryPrimitives.ReadUInt32BigEndian(font.AsSpan(at + 8, 4));
            var length = (int)BinaryPrimitives.ReadUInt32BigEndian(font.AsSpan(at + 12, 4));
            // Offsets or lengths above int.MaxValue turn negative in the cast and are rejected
            // here.
            if (offset < 0 || length < 0 || (long)offset + length > font.Length) return null;
            tables[id] = new Table(offset, length);
        }
        return tables;
    }

    /// <summary>Assembles a TrueType file from the given tables (offset table, directory, padded table data).</summary>
    private static byte[] Write(SortedDictionary<string, byte[]> tables)
    {
        var numTables = tables.Count;
        // For 14 tables: entrySelector = 3, searchRange = 8 * 16 = 128, rangeShift = 224 - 128 =
        // 96.
        var entrySelector = (int)Math.Floor(Math.Log2(numTables));
        var searchRange = (1 << entrySelector) * 16;
        var rangeShift = numTables * 16 - searchRange;
        var directory = 12 + numTables * 16;
        // Every table is padded to a multiple of 4 bytes, e.g. a 54-byte head takes 56.
        var output = new byte[directory + tables.Values.Sum(table => (table.Length + 3) & ~3)];
        BinaryPrimitives.WriteUInt32BigEndian(output, 0x00010000u); // sfnt version = TrueType outlines
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(4), (ushort)numTables);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(6), (ushort)searchRange);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(8), (ushort)entrySelector);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(10), (ushort)rangeShift);

        // Directory must be sorted (SortedDictionary ordering already matches tags alphabetically).
        var cursor = directory;
        var entry = 0;
        var headOffset = 0;
        foreach (var (id, table) in tables) // sorted alphabetically, like the tag sequence must be
        {
            var at = 12 + entry++ * 16;
            System.Text.Encoding.ASCII.GetBytes(id.AsSpan(), output.AsSpan(at, 4));
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(at + 4), Checksum(table));
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(at + 8), (uint)cursor);
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(at + 12), (uint)table.Length);
            if (id == "head") headOffset = cursor; // this offset goes into head.checksumAdjustment
            table.CopyTo(output, cursor);
            cursor += (table.Length + 3) & ~3; // 4-byte alignment with zero padding bytes
        }
        // head can never start at offset 0 because the directory precedes all table data, so 0
        // means no head table.
        if (headOffset > 0)
        {
            // head.checksumAdjustment (at head+8) is still zero here:
            // 0xB1B0AFBA minus the checksum of the whole file, modulo 2^32.
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(headOffset + 8),
                0xB1B0AFBA - Checksum(output));
        }
        return output;
    }

    /// <summary>Offset and length of a table within the font bytes.</summary>
    private readonly record struct Table(int Offset, int Length);

    /// <summary>Table checksum: sum of big-endian 32-bit words, the last one zero-padded.</summary>
    private static uint Checksum(byte[] data)
    {
        var sum = 0u;
        var i = 0;
        for (; i + 4 <= data.Length; i += 4)
            sum += BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(i, 4));
        if (i < data.Length)
        {
            Span< byte> tail = stackalloc byte[4];
            data.AsSpan(i).CopyTo(tail); // rest of the data — max 3 bytes, zero padding
            sum += BinaryPrimitives.ReadUInt32BigEndian(tail);
        }
        return sum;
    }

    /// <summary>Tables carried over into subsets; all other tables are dropped.</summary>
    private static readonly HashSet<string> Kept = new(StringComparer.Ordinal)
    {
        "cmap", "head", "hhea", "hmtx", "maxp", "name", "OS/2", "post",
        "glyf", "loca", "cvt ", "fpgm", "prep", "gasp",
    };
}
