using System.Linq;
using Avalonia.Media;
using SkiaSharp;

namespace RazvojnaMapa.Desktop.Portfolio.Export;

/// <summary>
/// Font faces for one render, keyed by the Avalonia glyph typeface. A face's
/// file bytes come from the platform stream when it can be read, so the
/// document embeds the font program the layout measured. When no bytes are
/// reachable, the family-matched SK typeface is the fallback.
/// </summary>
internal sealed class ExportFonts : IDisposable
{
   // Keyed by reference identity of the glyph typeface.
   private readonly Dictionary<GlyphTypeface, FontFace?> _faces =
      new(ReferenceEqualityComparer.Instance);

   /// <summary>
   /// A null result is cached too, so a face that could not be opened is not tried again for the
   /// same glyph typeface.
   /// </summary>
   public FontFace? Get(GlyphTypeface glyph)
   {
      lock (_faces)
      {
         if (_faces.TryGetValue(glyph, out var existing)) return existing;

         var opened = Open(glyph);
         _faces[glyph] = opened;
         return opened;
      }
   }

   public IReadOnlyList<FontFace> Faces
   {
      get
      {
         lock (_faces)
         {
            var faces = new List<FontFace>();
            // Null entries are skipped, and a copy is returned so callers can iterate outside the
            // lock.
            faces.AddRange(_faces.Values.OfType<FontFace>().Distinct());
            return faces;
         }
      }
   }

   public IReadOnlyList<string> Families
   {
      get
      {
         var families = new List<string>();
         // Families are compared case-insensitively, so names differing only in case count once.
         families.AddRange(Faces.Select(face => face.Family).Distinct(StringComparer.OrdinalIgnoreCase));
         return families;
      }
   }

   public void CreateSubsets()
   {
      foreach (var face in Faces) face.CreateSubset();
   }

   /// <summary>
   /// Prefers the platform's font bytes. In a collection, the face is found
   /// by glyph count and family name. Without readable bytes, Skia matches
   /// the family by name.
   /// </summary>
   private static FontFace? Open(GlyphTypeface glyph)
   {
      // A face matches when its glyph count and family name agree with the
      // platform typeface.
      bool Matches(SKTypeface face) =>
         face.GlyphCount == glyph.GlyphCount &&
         (string.Equals(face.FamilyName, glyph.FamilyName, StringComparison.OrdinalIgnoreCase) ||
          string.Equals(face.FamilyName, glyph.TypographicFamilyName, StringComparison.OrdinalIgnoreCase));

      try
      {
         if (glyph.PlatformTypeface.TryGetStream(out var stream) && stream is not null)
         {
            byte[] bytes;
            using (stream)
            using (var copy = new MemoryStream())
            {
               stream.CopyTo(copy);
               bytes = copy.ToArray();
            }

            using var data = SKData.CreateCopy(bytes);
            var advertised = SKTypeface.FromData(data);
            if (advertised is not null)
            {
               if (Matches(advertised))
                  return new FontFace(advertised, bytes, 0, advertised.FamilyName);

               // A file with a single face has nothing else to offer: keep it.
               using (var probe = SKTypeface.FromData(data, 1))
                  if (probe is null) return new FontFace(advertised, bytes, 0, advertised.FamilyName);

               // Index 0 did not match and the file has more faces, so probing continues from
               // index 1.
               advertised.Dispose();

               // A collection: look for the face the platform matched.
               for (var i = 1; i < 32; i++)
               {
                  var probe = SKTypeface.FromData(data, i);
                  if (probe is null) break;
                  if (Matches(probe))
                     return new FontFace(probe, bytes, i, probe.FamilyName);
                  probe.Dispose();
               }
            }
         }
      }
      catch (Exception exception) when (exception is IOException or NotSupportedException or ArgumentException or InvalidOperationException)
      {
         // Not readable as a font file or collection: match by family below.
      }

      // A weight of 600 or more counts as bold. Any style other than Normal, oblique included,
      // counts as italic.
      var style = new SKFontStyle(
         (int)glyph.Weight >= 600 ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
         SKFontStyleWidth.Normal,
         glyph.Style == FontStyle.Normal ? SKFontStyleSlant.Upright : SKFontStyleSlant.Italic);

      // No readable bytes: let Skia match the family by name.
      return SKFontManager.Default.MatchFamily(glyph.FamilyName, style) is { } fallback
         ? new FontFace(fallback, null, 0, fallback.FamilyName)
         : null;
   }

   public void Dispose()
   {
      lock (_faces)
      {
         // Null entries are skipped and each face is disposed once.
         foreach (var face in _faces.Values.OfType<FontFace>().Distinct()) face.Dispose();
         _faces.Clear();
      }
   }
}
