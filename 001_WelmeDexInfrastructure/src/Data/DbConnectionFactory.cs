/*
 * Builds a pooled Firebird connection string once, from the database path plus environment
 * settings, and hands out connections that are already open. The caller owns each returned
 * connection and must dispose it.
 */
using System;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Infrastructure.Data;

public sealed class DbConnectionFactory
{
    private readonly string _connectionString;

    public string DatabasePath { get; }

    public DbConnectionFactory(string databasePath)
    {
        DatabasePath = databasePath;

        // Host, user and password come from environment variables with built-in fallbacks. The
        // pool keeps between 1 and 50 connections for this string.
        var builder = new FbConnectionStringBuilder
        {
            DataSource = GetSetting("WELMEDEX_FIREBIRD_HOST", "localhost"),
            Port = GetPort(),
            Database = databasePath,
            UserID = GetSetting("WELMEDEX_FIREBIRD_USER", "SYSDBA"),
            Password = GetSetting("WELMEDEX_FIREBIRD_PASSWORD", "masterkey"),
            ServerType = FbServerType.Default,
            Charset = "UTF8",
            Pooling = true,
            MinPoolSize = 1,
            MaxPoolSize = 50
        };

        _connectionString = builder.ToString();
    }

    public FbConnection CreateConnection()
    {
        var connection = new FbConnection(_connectionString);
        // Opening here means connection failures surface from CreateConnection itself and never
        // from the caller's first command.
        connection.Open();
        return connection;
    }

    private static string GetSetting(string key, string fallback)
    {
        var raw = Environment.GetEnvironmentVariable(key);
        // Blank or whitespace-only values count as unset, and set values are trimmed.
        return string.IsNullOrWhiteSpace(raw) ? fallback : raw.Trim();
    }

    private static int GetPort()
    {
        var raw = Environment.GetEnvironmentVariable("WELMEDEX_FIREBIRD_PORT");
        // A missing, non-numeric, zero or negative value falls back to 3050, the standard Firebird
        // port.
        return int.TryParse(raw, out var port) && port > 0 ? port : 3050;
    }
}
