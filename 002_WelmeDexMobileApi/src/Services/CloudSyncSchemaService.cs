using WelmeDex.Infrastructure.Data;

namespace WelmeDex.Mobile.Api.Services;

/// <summary>
/// Makes sure the cloud sync tables (WELMEDEX_CLOUD_SYNC_VERSION/QUEUE/STATE/LOG) exist, through the
/// same additive migrator the desktop runs; once per process.
/// </summary>
public sealed class CloudSyncSchemaService
{
    private readonly DbConnectionFactory _db;
    private int _ensured;

    public CloudSyncSchemaService(DbConnectionFactory db)
    {
        _db = db;
    }

    public void EnsureSchema()
    {
        if (Volatile.Read(ref _ensured) == 1) return;
        using var connection = _db.CreateConnection();
        DatabaseRuntimeMigrator.Ensure(connection);
        Volatile.Write(ref _ensured, 1);
    }
}
