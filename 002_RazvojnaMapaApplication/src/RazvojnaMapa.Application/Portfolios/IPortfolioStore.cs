/*
 * Declares the asynchronous storage contract for portfolio documents and their media. It covers
 * listing summaries, loading, saving, deleting, importing media files, opening media by hash, and
 * resolving photo media and child portraits.
 */
namespace RazvojnaMapa.Application.Portfolios;

public interface IPortfolioStore
{
    /// <summary>
    /// The child id defaults to null.
    /// </summary>
    Task<IReadOnlyList<PortfolioSummary>> GetPortfoliosAsync(Guid? childId = null);
    Task<PortfolioDocument?> GetPortfolioAsync(Guid id);
    Task SavePortfolioAsync(PortfolioDocument document);
    /// <summary>
    /// This overload also takes an optional collection of retained media strings.
    /// </summary>
    Task SavePortfolioAsync(PortfolioDocument document, IReadOnlyCollection<string>? retainedMedia);
    Task<string> ImportDocumentMediaAsync(Guid portfolioId, string path, CancellationToken token = default);
    Task DeletePortfolioAsync(Guid id);
    Task<Stream?> OpenMediaAsync(string hash, CancellationToken token = default);
    Task<IReadOnlyList<MediaInfo>> GetPhotoMediaAsync(IReadOnlyCollection<Guid> materials);
    /// <summary>
    /// Returns null when no portrait source is produced.
    /// </summary>
    Task<ImageSource?> GetPortraitSourceAsync(Guid childId);
}
