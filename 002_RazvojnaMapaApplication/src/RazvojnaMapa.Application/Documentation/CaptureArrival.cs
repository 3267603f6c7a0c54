namespace RazvojnaMapa.Application.Documentation;

/// <summary>An incoming capture: its text, the files that came with it, the other party and the time of the message.</summary>
/// <param name="Id">Identifier of the capture.</param>
/// <param name="Text">The text of the material (already parsed).</param>
/// <param name="CapturedAt">The creation time of the original.</param>
/// <param name="Source">Where the capture came from.</param>
/// <param name="Files">Files that came with it, if any.</param>
/// <param name="Sender">Name of the other party, if known.</param>
/// <param name="Context">The thread the capture came from, for example the name of a chat.</param>
/// <param name="Children">Identifiers of the child captures, if any.</param>
public sealed record IncomingCapture(Guid Id, string Text, DateTimeOffset CapturedAt,
    CaptureSource Source, IReadOnlyList<CaptureFile> Files,
    string? Sender = null, string? Context = null, IReadOnlyList<Guid>? Children = null);

/// <summary>A file that comes with a capture, opened for reading on demand.</summary>
/// <param name="Name">File name, not a path.</param>
/// <param name="Kind">Content kind of the file.</param>
/// <param name="OpenRead">Opens the file for reading.</param>
/// <param name="CapturedAt">Creation time of the file, if known.</param>
public sealed record CaptureFile(string Name, MaterialKind Kind, Func<Stream> OpenRead, DateTimeOffset? CapturedAt = null);
