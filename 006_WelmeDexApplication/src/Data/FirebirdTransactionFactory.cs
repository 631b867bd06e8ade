/*
 * Starts a Firebird transaction that reads only committed data and sees the latest committed
 * record versions. On a lock conflict it fails immediately instead of waiting.
 */
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Application.Data;

public static class FirebirdTransactionFactory
{
    public static FbTransaction BeginNowaitReadCommitted(FbConnection connection)
    {
        return connection.BeginTransaction(new FbTransactionOptions
        {
            TransactionBehavior =
                FbTransactionBehavior.ReadCommitted |
                FbTransactionBehavior.NoWait |
                FbTransactionBehavior.RecVersion
        });
    }
}
