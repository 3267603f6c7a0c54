/*
 * Marks a workspace as in use by keeping Database/.mraz-workspace.lock open with no sharing
 * allowed. TryAcquire returns null when another process holds the file, and disposing the instance
 * releases it.
 */
namespace RazvojnaMapa.Infrastructure.Workspaces;

internal sealed class WorkspaceLock : IDisposable
{
    public const string FileName = ".mraz-workspace.lock";
    private readonly FileStream _stream;

    private WorkspaceLock(FileStream stream)
    {
        _stream = stream;
    }

    public static string PathFor(string folder) => Path.Combine(folder, "Database", FileName);

    public static WorkspaceLock? TryAcquire(string folder)
    {
        var file = PathFor(folder);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        try
        {
            // FileShare.None makes any other open of this file fail while the stream stays alive.
            return new WorkspaceLock(new FileStream(
                file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.None));
        }
        catch (IOException) when (File.Exists(file))
        {
            return null; // the file is held by another process
        }
    }

    public void Dispose() => _stream.Dispose();
}
