namespace RazvojnaMapa.Application.Portfolios;

public interface IPortfolioStore
{
    Task<IReadOnlyList<PortfolioSummary>> GetPortfoliosAsync(Guid? childId);
    Task<PortfolioDocument> GetPortfolioAsync(Guid id);
    Task SavePortfolioAsync(PortfolioDocument document);
    Task SavePortfolioAsync(PortfolioDocument document, IReadOnlyCollection<string> retainedMedia);
    Task<string> ImportDocumentMediaAsync(Guid portfolioId, string path, CancellationToken token);
    Task DeletePortfolioAsync(Guid id);
    Task<Stream?> OpenMediaAsync(string hash, CancellationToken token);
    Task<IReadOnlyList<MediaInfo>> GetPhotoMediaAsync(IReadOnlyCollection<Guid> materials);
    Task<ImageSource?> GetPortraitSourceAsync(Guid childId);
}
