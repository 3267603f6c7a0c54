namespace RazvojnaMapa.Desktop.Startup;

/// <summary>
/// The phone-import journal (relay-imports.sqlite) belongs in the Online folder beside the
/// installation's identity. A journal straight in the settings folder is a leftover of an earlier
/// layout that nothing reads: it is deleted with SQLite's side files.
/// </summary>
internal static class ObsoleteJournal
{
    private const string FileName = "relay-imports.sqlite";

    public static void Remove(string settingsDirectory)
    {
        var path = Path.Combine(settingsDirectory, FileName);
        foreach (var file in new[] { path, path + "-journal", path + "-wal", path + "-shm" })
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Still in use or read-only: the next start tries again.
            }
        }
    }
}
