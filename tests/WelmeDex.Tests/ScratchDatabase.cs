using FirebirdSql.Data.FirebirdClient;
using WelmeDex.Infrastructure.Data;

namespace WelmeDex.Tests;

/// <summary>
/// A new database on the Firebird server, made as the data-source screen makes one, and dropped
/// afterwards. The folder is open to the server's own account, which writes the file.
/// </summary>
public sealed class ScratchDatabase : IDisposable
{
    public ScratchDatabase()
    {
        var folder = Path.Combine(Path.GetTempPath(), "welmedex-tests");
        Directory.CreateDirectory(folder);
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(folder, (UnixFileMode)0x1FF);
        }

        DatabasePath = Path.Combine(folder, $"{Guid.NewGuid():N}.fdb");
        DatabaseCreator.CreateNew(DatabasePath);
        DatabaseRuntimeMigrator.Ensure(DatabasePath);
        Factory = new DbConnectionFactory(DatabasePath);
    }

    public string DatabasePath { get; }

    public DbConnectionFactory Factory { get; }

    public object? Scalar(string sql)
    {
        using var connection = Factory.CreateConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    public void Dispose()
    {
        FbConnection.ClearAllPools();
        var builder = new FbConnectionStringBuilder
        {
            DataSource = Environment.GetEnvironmentVariable("WELMEDEX_FIREBIRD_HOST") ?? "localhost",
            Port = int.TryParse(Environment.GetEnvironmentVariable("WELMEDEX_FIREBIRD_PORT"), out var port) ? port : 3050,
            Database = DatabasePath,
            UserID = Environment.GetEnvironmentVariable("WELMEDEX_FIREBIRD_USER") ?? "SYSDBA",
            Password = Environment.GetEnvironmentVariable("WELMEDEX_FIREBIRD_PASSWORD") ?? "masterkey",
        };
        try
        {
            FbConnection.DropDatabase(builder.ToString());
        }
        catch (FbException)
        {
            // A database still in use by a pooled connection elsewhere stays until the next run.
        }
    }
}
