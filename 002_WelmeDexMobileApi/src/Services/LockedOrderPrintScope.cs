using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Mobile.Api.Services;

/// <summary>
/// Owns the connection and the NOWAIT transaction that hold an order's row lock while a kitchen or
/// bar ticket prints. Disposing without Commit rolls back, so nothing is recorded as printed.
/// </summary>
public sealed class LockedOrderPrintScope : IDisposable
{
    private bool _committed;

    public LockedOrderPrintScope(FbConnection connection, FbTransaction transaction)
    {
        Connection = connection;
        Transaction = transaction;
    }

    public FbConnection Connection { get; }

    public FbTransaction Transaction { get; }

    public void Commit()
    {
        Transaction.Commit();
        _committed = true;
    }

    public void Dispose()
    {
        if (!_committed)
        {
            try { Transaction.Rollback(); } catch { }
        }

        Transaction.Dispose();
        Connection.Dispose();
    }
}
