using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace RazvojnaMapa.Infrastructure.Workspaces;

/// <summary>Sets the connection pragmas each time EF Core opens the database: foreign keys are
/// enforced, so deletions cascade as the model says.</summary>
internal sealed class SqliteConnectionConfigurator : DbConnectionInterceptor
{
    private const string Pragmas = "PRAGMA foreign_keys = ON;";

    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        using DbCommand command = connection.CreateCommand();
        command.CommandText = Pragmas;
        command.ExecuteNonQuery();
    }

    public override async Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData,
        CancellationToken cancellationToken = default)
    {
        await using DbCommand command = connection.CreateCommand();
        command.CommandText = Pragmas;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
