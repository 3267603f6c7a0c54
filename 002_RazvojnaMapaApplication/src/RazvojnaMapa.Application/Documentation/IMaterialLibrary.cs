/*
 * Extends the capture-submission contract into a full material library. It covers adding files and
 * notes, dating, querying, tagging, marking seen, deleting, exporting, opening images and storing
 * child portraits. Because it inherits IIncomingCaptureStore, one implementation serves both
 * roles.
 */
namespace RazvojnaMapa.Application.Documentation;

public interface IMaterialLibrary : IIncomingCaptureStore
{
    Task<IReadOnlyList<Guid>> AddFilesAsync(IReadOnlyList<CaptureFile> files, CancellationToken cancellationToken = default);
    Task<Guid> AddNoteAsync(string text);
    Task UpdateNoteAsync(Guid id, string text);
    Task SetDateAsync(IReadOnlyCollection<Guid> ids, DateOnly value);
    Task<MaterialResult> QueryAsync(MaterialQuery query);
    Task<MaterialDetails?> GetAsync(Guid id);
    Task<MaterialCounts> GetCountsAsync();
    Task<IReadOnlyList<MaterialTag>> GetTagsAsync();
    Task<MaterialTag> CreateTagAsync(string name);
    Task RenameTagAsync(Guid id, string name);
    Task DeleteTagAsync(Guid id);
    /// <summary>
    /// Tags are added across three separate collections: materials, tags and children.
    /// </summary>
    Task AddTagsAsync(IReadOnlyCollection<Guid> materials, IReadOnlyCollection<Guid> tags, IReadOnlyCollection<Guid> children);
    Task RemoveTagsAsync(IReadOnlyCollection<Guid> materials, IReadOnlyCollection<Guid> tags, IReadOnlyCollection<Guid> children);
    /// <summary>
    /// The id collection is nullable here, unlike in DeleteAsync.
    /// </summary>
    Task MarkSeenAsync(IReadOnlyCollection<Guid>? ids);
    Task DeleteAsync(IReadOnlyCollection<Guid> ids);
    /// <summary>
    /// The destination is passed as a factory, so the caller decides how the output stream is
    /// opened.
    /// </summary>
    Task ExportAsync(Guid id, Func<Stream> openDestination);
    Task<Stream?> TryOpenImageAsync(Guid id, CancellationToken token);
    Task<bool> GetKeepNewAsync();
    Task SetKeepNewAsync(bool keep);
    /// <summary>
    /// A null file is accepted by the signature.
    /// </summary>
    Task SetPortraitAsync(Guid childId, CaptureFile? file);
    Task<byte[]?> GetPortraitAsync(Guid childId);
}
