/*
 * Enumerates where an image comes from: a material, media, or a resource.
 */
namespace RazvojnaMapa.Application.Portfolios;

public enum ImageSourceKind
{
    Material,
    Media,
    Resource,
}
