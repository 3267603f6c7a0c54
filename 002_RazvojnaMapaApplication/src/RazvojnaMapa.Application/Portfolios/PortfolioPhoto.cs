
/*
 * Photo record pairing an image source with its date and caption.
 */
namespace RazvojnaMapa.Application.Portfolios;

public sealed record PortfolioPhoto(ImageSource Source, DateOnly Date, string Caption);
