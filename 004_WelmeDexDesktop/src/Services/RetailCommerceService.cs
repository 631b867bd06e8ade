/*
 * Holds the inputs for settling a retail sale, and a process-wide guard that checks a Firebird
 * database's schema once per database and scope. RunOnce builds a key from the connection
 * factory's private connection string, which it reads by reflection, plus a scope name. It then
 * opens a connection and hands it to a caller-supplied validation delegate, which can call
 * RequireTable or RequireColumn. Those methods query the Firebird system tables and throw
 * InvalidOperationException when an object is missing. The key is recorded only after the delegate
 * returns, so a failed check runs again on the next call.
 */
using WelmeDex.Core.Enums;
using WelmeDex.Core.Models;
using WelmeDex.Infrastructure.Data;
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;

namespace WelmeDex.Desktop.Services
{
    public sealed class RetailSaleSettlementRequest
    {
        public decimal PaidAmount { get; set; }
        public decimal CashReceived { get; set; }
        public decimal DiscountAmount { get; set; }
        public ShopSettings DiscountSettings { get; set; }
        public RetailCategoryDiscountSettings CategoryDiscountSettings { get; set; }
        public PaymentMethod PaymentMethod { get; set; } = PaymentMethod.Cash;
        public string DebtNote { get; set; } = string.Empty;
        public string OrderId { get; set; } = string.Empty;
        public string CreatedBy { get; set; } = string.Empty;
        /// <summary>
        /// Get-only and pre-created, so callers add lines to this list instead of assigning a new
        /// one.
        /// </summary>
        public List<RetailVariantMovementInput> InventoryLines { get; } = new();
        public bool IsDebtSale { get; set; }
        public DateTime? DueDate { get; set; }
        public bool AllowNegativeStock { get; set; }
    }

    internal static class RetailSchemaUpdateGuard
    {
        private static readonly object SyncRoot = new();
        /// <summary>
        /// Keys of scopes that passed validation, shared by all factories for the life of the
        /// process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> CompletedScopes = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null if the factory has no such field, in which case BuildScopeKey falls back to the
        /// factory's hash code.
        /// </summary>
        private static readonly System.Reflection.FieldInfo? ConnectionStringField =
            typeof(DbConnectionFactory).GetField("_connectionString", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        public static void RunOnce(DbConnectionFactory factory, string scope, Action<FbConnection> validate)
        {
            var key = BuildScopeKey(factory, scope);
            // Lock-free fast path. The repeated check under the lock lets a thread that waited
            // skip a validation another thread has just completed.
            if (CompletedScopes.ContainsKey(key))
            {
                return;
            }

            lock (SyncRoot)
            {
                if (CompletedScopes.ContainsKey(key))
                {
                    return;
                }

                using var connection = factory.CreateConnection();
                validate(connection);
                // Reached only when validate does not throw, so a failing scope is never marked
                // done.
                CompletedScopes.TryAdd(key, 0);
            }
        }

        public static void RequireTable(FbConnection connection, string tableName)
        {
            if (HasTable(connection, tableName))
            {
                return;
            }

            throw new InvalidOperationException(
                $"DB Retail không đúng phiên bản: thiếu bảng {tableName}. Vui lòng dùng DB Retail đã chuẩn bị sẵn.");
        }

        public static void RequireColumn(FbConnection connection, string tableName, string columnName)
        {
            if (HasColumn(connection, tableName, columnName))
            {
                return;
            }

            throw new InvalidOperationException(
                $"DB Retail không đúng phiên bản: thiếu cột {tableName}.{columnName}. Vui lòng dùng DB Retail đã chuẩn bị sẵn.");
        }

        private static string BuildScopeKey(DbConnectionFactory factory, string scope)
        {
            var connectionString = ConnectionStringField?.GetValue(factory) as string;
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                // This ties the key to the factory object rather than the database, so a second
                // factory for the same database validates again.
                connectionString = factory.GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            // For example, connection string "db" and scope "sale" give the key "DB|SALE".
            return string.Join("|", connectionString, scope).ToUpperInvariant();
        }

        private static bool HasTable(FbConnection connection, string tableName)
        {
            using var cmd = connection.CreateCommand();
            // Firebird keeps unquoted names in upper case, padded with spaces, hence TRIM here and
            // ToUpperInvariant on the parameter. The system-flag filter ignores system tables.
            cmd.CommandText = @"SELECT FIRST 1 1
FROM RDB$RELATIONS
WHERE TRIM(RDB$RELATION_NAME) = @name
  AND COALESCE(RDB$SYSTEM_FLAG, 0) = 0";
            cmd.Parameters.Add("@name", FbDbType.VarChar).Value = tableName.ToUpperInvariant();
            // ExecuteScalar yields null when no row matches, meaning the table is absent.
            return cmd.ExecuteScalar() != null;
        }

        private static bool HasColumn(FbConnection connection, string tableName, string columnName)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"SELECT FIRST 1 1
FROM RDB$RELATION_FIELDS
WHERE TRIM(RDB$RELATION_NAME) = @table
  AND TRIM(RDB$FIELD_NAME) = @column";
            cmd.Parameters.Add("@table", FbDbType.VarChar).Value = tableName.ToUpperInvariant();
            cmd.Parameters.Add("@column", FbDbType.VarChar).Value = columnName.ToUpperInvariant();
            return cmd.ExecuteScalar() != null;
        }
    }
}
