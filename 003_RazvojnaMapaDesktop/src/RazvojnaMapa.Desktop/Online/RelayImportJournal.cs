/*
 * Records in a SQLite file which relay batches and packages have been reserved for import and
 * which packages are committed, with every row scoped to one installation id. Reserve must run
 * before MarkCommitted for the same packages, because MarkCommitted throws when a package row is
 * missing. HasBatch and IsCommitted read the recorded state. Every statement is built by Command,
 * which binds the installation, batch and package ids as 32-digit hex strings.
 */
using Microsoft.Data.Sqlite;

namespace RazvojnaMapa.Desktop.Online;

/// <summary>
/// Digest and Index are stored as a package's digest and position.
/// </summary>
internal readonly record struct RelayImportPart(string Digest, int Index);

// Durable reservation state. SQLite provides transactional atomicity for the batch/package pair.
internal sealed class RelayImportJournal : IDisposable
{
    readonly SqliteConnection _connection;
    readonly string _installation;

    public RelayImportJournal(string directory, Guid installation)
    {
        _installation = installation.ToString("N");
        _connection = new(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(directory, "relay-imports.sqlite"),
            Pooling = false
        }.ToString());
        try
        {
            _connection.Open();
            // Synchronous FULL makes SQLite sync to disk at each commit. The unique (installation,
            // batch, position) key stops two packages of one batch from sharing a position.
            using var command = Command("PRAGMA synchronous=FULL;\r\nCREATE TABLE IF NOT EXISTS Batch (\r\n    installation TEXT, batch TEXT, workspace TEXT NOT NULL, parts INTEGER NOT NULL,\r\n    PRIMARY KEY (installation, batch)\r\n);\r\nCREATE TABLE IF NOT EXISTS Package (\r\n    installation TEXT, package TEXT, batch TEXT NOT NULL, digest TEXT NOT NULL,\r\n    position INTEGER NOT NULL, committed INTEGER NOT NULL DEFAULT 0,\r\n    PRIMARY KEY (installation, package), UNIQUE (installation, batch, position)\r\n);");
            command.ExecuteNonQuery();
        }
        catch
        {
            // The connection is disposed before rethrowing, because a failing constructor leaves
            // the caller no object to dispose.
            _connection.Dispose();
            throw;
        }
    }

    public string Reserve(Guid batch, string workspace, int count, IReadOnlyDictionary<Guid, RelayImportPart> packages)
    {
        using var transaction = _connection.BeginTransaction();
        // The insert is ignored if the batch already exists. The select then finds the row only
        // when its stored part count equals count, and it returns the workspace stored first
        // rather than the one passed now, so a repeated reservation reuses the original workspace.
        // A different count yields null and throws.
        using (var command = Command("INSERT INTO Batch VALUES ($installation, $batch, $workspace, $count) ON CONFLICT DO NOTHING;\r\nSELECT workspace FROM Batch WHERE installation=$installation AND batch=$batch AND parts=$count;", batch, transaction: transaction))
        {
            command.Parameters.AddWithValue("$workspace", workspace);
            command.Parameters.AddWithValue("$count", count);
            var resolved = command.ExecuteScalar() as string
                ?? throw new InvalidDataException("Authenticated relay part count conflicts with the local import journal.");
            foreach (var (id, part) in packages)
            {
                // Same pattern per package: an existing row with another digest, batch or position
                // counts 0 and throws. Commit is never reached in that case, so the whole
                // reservation, batch row included, rolls back.
                using var packageCommand = Command("INSERT INTO Package (installation, package, batch, digest, position)\r\nVALUES ($installation, $package, $batch, $digest, $position) ON CONFLICT DO NOTHING;\r\nSELECT COUNT(*) FROM Package WHERE installation=$installation AND package=$package\r\n    AND digest=$digest AND batch=$batch AND position=$position;", batch, id, transaction);
                packageCommand.Parameters.AddWithValue("$digest", part.Digest);
                packageCommand.Parameters.AddWithValue("$position", part.Index);
                if ((long)packageCommand.ExecuteScalar()! != 1) throw new InvalidDataException("Authenticated relay identity conflicts with the local import journal.");
            }
            transaction.Commit();
            return resolved;
        }
    }

    public bool HasBatch(Guid batch)
    {
        using var command = Command("SELECT 1 FROM Batch WHERE installation=$installation AND batch=$batch;", batch);
        return command.ExecuteScalar() is not null;
    }

    public bool IsCommitted(Guid id)
    {
        using var command = Command("SELECT committed FROM Package WHERE installation=$installation AND package=$package;", package: id);
        // Only a reserved package has a row; the result is true when its committed flag is 1.
        return (long)command.ExecuteScalar()! == 1L;
    }

    public void MarkCommitted(IEnumerable<Guid> packages)
    {
        using var transaction = _connection.BeginTransaction();
        foreach (var id in packages)
        {
            using var command = Command("UPDATE Package SET committed=1 WHERE installation=$installation AND package=$package;", package: id, transaction: transaction);
            // Each id must update exactly one row. A missing reservation throws before Commit, so
            // no package in this call is marked.
            if (command.ExecuteNonQuery() != 1) throw new InvalidDataException("Missing relay import intent.");
        }
        transaction.Commit();
    }

    SqliteCommand Command(string sql, Guid? batch = null, Guid? package = null, SqliteTransaction? transaction = null)
    {
        var command = _connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = transaction;
        // $installation is bound only when the SQL text mentions it. Batch and package are bound
        // whenever they are given, in the same N format that was used at insert.
        if (sql.Contains("$installation", StringComparison.Ordinal)) command.Parameters.AddWithValue("$installation", _installation);
        if (batch is { } requestedBatch) command.Parameters.AddWithValue("$batch", requestedBatch.ToString("N"));
        if (package is { } requestedPackage) command.Parameters.AddWithValue("$package", requestedPackage.ToString("N"));
        return command;
    }

    public void Dispose() => _connection.Dispose();
}
