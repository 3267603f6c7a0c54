/*
 * Holds the product's display name and window caption as constants, which are compiled into any
 * code that reads them.
 */
namespace RazvojnaMapa.Desktop.Branding;

public static class ProductBranding
{
    public const string DisplayName = "Mraz";
    public const string WindowCaption = "Mraz - razvojna mapa";
}
