/*
 * Keeps a retail debt book in three Firebird tables: debt documents raised from a source document,
 * settlement entries that record a customer receipt or supplier payment, and allocation rows that
 * split an entry's amount across documents. Source-driven code calls UpsertSourceDebt and
 * CancelSourceDebt, and settlement code calls CreateSettlement and CancelEntry. Overloads taking a
 * connection and transaction join the caller's unit of work; the others open their own, commit on
 * success and roll back on any exception. No settled amount is stored on a document: document
 * reads sum the allocations whose own row and entry are both active. Rows are never deleted here;
 * cancelling sets STATUS from the active value to the canceled one.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using WelmeDex.Infrastructure.Data;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Desktop.Services;

/// <summary>
/// Every public method that opens its own connection calls EnsureSchema before touching the tables.
/// Methods that take a connection and transaction skip that call and expect the caller to have
/// opened both.
/// </summary>
public sealed class RetailDebtDataService
{
    /// <summary>
    /// Stored in DEBT_TYPE. NormalizeDebtType accepts only these two values after trimming and
    /// upper-casing.
    /// </summary>
    public const string ReceivableType = "RECEIVABLE";
    public const string PayableType = "PAYABLE";
    /// <summary>
    /// Stored in PARTY_TYPE. A receivable must belong to a customer and a payable to a supplier, as
    /// enforced in NormalizeSource and CreateSettlement.
    /// </summary>
    public const string CustomerPartyType = "CUSTOMER";
    public const string SupplierPartyType = "SUPPLIER";
    /// <summary>
    /// Values callers can pass as a document's source type. NormalizeSource upper-cases whatever
    /// source type it is given, so lookups by source compare against the upper-cased form.
    /// </summary>
    public const string SalesOrderSourceType = "SALES_ORDER";
    public const string StockPurchaseSourceType = "STOCK_PURCHASE";
    /// <summary>
    /// ENTRY_TYPE written by CreateSettlement: the receipt type for receivables, the payment type
    /// for payables.
    /// </summary>
    public const string CustomerReceiptEntryType = "CUSTOMER_RECEIPT";
    public const string SupplierPaymentEntryType = "SUPPLIER_PAYMENT";

    /// <summary>
    /// The SQL in most methods spells these table names out literally instead of using the
    /// constants, so renaming a table means editing both.
    /// </summary>
    private const string DocumentTable = "WELMEDEX_RETAIL_DEBT_DOCUMENT";
    private const string EntryTable = "WELMEDEX_RETAIL_DEBT_ENTRY";
    private const string AllocationTable = "WELMEDEX_RETAIL_DEBT_ALLOC";
    /// <summary>
    /// Rows count as live only with this status. Cancelling writes CanceledStatus, and every filter
    /// and sum in this class tests equality with ActiveStatus.
    /// </summary>
    private const int ActiveStatus = 30;
    private const int CanceledStatus = 0;
    /// <summary>
    /// Amounts within one cent are treated as equal or as zero. It is used for the zero-debt test,
    /// the overpayment and underpayment checks, the party-summary filter and the ledger balance
    /// check.
    /// </summary>
    private static readonly decimal MoneyTolerance = 0.01m;

    private readonly DbConnectionFactory _factory;

    public RetailDebtDataService(DbConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Passes RetailSchemaUpdateGuard a check, keyed by the class name, that requires the three
    /// tables and every column the SQL below reads or writes. Adding a column to any query means
    /// adding it to the matching list here.
    /// </summary>
    public void EnsureSchema()
    {
        RetailSchemaUpdateGuard.RunOnce(_factory, nameof(RetailDebtDataService), connection =>
        {
            RetailSchemaUpdateGuard.RequireTable(connection, DocumentTable);
            RetailSchemaUpdateGuard.RequireTable(connection, EntryTable);
            RetailSchemaUpdateGuard.RequireTable(connection, AllocationTable);
            foreach (var column in new[]
                     {
                         "ID", "DEBT_TYPE", "PARTY_TYPE", "PARTY_ID", "PARTY_CODE", "PARTY_NAME",
                         "PARTY_PHONE", "PARTY_ADDRESS", "SOURCE_TYPE", "SOURCE_ID", "SOURCE_NO",
                         "DOCUMENT_DATE", "DUE_DATE", "DOCUMENT_AMOUNT", "SOURCE_TOTAL_AMOUNT",
                         "INITIAL_PAID_AMOUNT", "INITIAL_PAYMENT_METHOD", "NOTE", "STATUS",
                         "CREATED_AT", "UPDATED_AT", "CANCELED_AT", "CANCELED_BY", "CANCEL_REASON"
                     })
            {
                RetailSchemaUpdateGuard.RequireColumn(connection, DocumentTable, column);
            }

            foreach (var column in new[]
                     {
                         "ID", "ENTRY_NO", "DEBT_TYPE", "PARTY_TYPE", "PARTY_ID", "PARTY_CODE",
                         "PARTY_NAME", "ENTRY_TYPE", "ENTRY_DATE", "PAYMENT_METHOD", "AMOUNT",
                         "NOTE", "CREATED_BY", "CREATED_BY_NAME", "STATUS", "CREATED_AT",
                         "UPDATED_AT", "CANCELED_AT", "CANCELED_BY", "CANCEL_REASON"
                     })
            {
                RetailSchemaUpdateGuard.RequireColumn(connection, EntryTable, column);
            }

            foreach (var column in new[]
                     {
                         "ID", "DEBT_DOCUMENT_ID", "DEBT_ENTRY_ID", "AMOUNT", "STATUS",
                         "CREATED_AT", "UPDATED_AT"
                     })
            {
                RetailSchemaUpdateGuard.RequireColumn(connection, AllocationTable, column);
            }
        });
    }

    /// <summary>
    /// Opens its own connection with no transaction and looks a document up by debt type, source
    /// type and source id, whatever its status. It yields null when no such document exists.
    /// </summary>
    public RetailDebtDocumentRecord GetBySource(string debtType, string sourceType, string sourceId)
    {
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        return ReadBySource(connection, null, debtType, sourceType, sourceId);
    }

    /// <summary>
    /// Same lookup inside the caller's transaction, so a document written earlier in that
    /// transaction is visible. Both arguments must be non-null.
    /// </summary>
    public RetailDebtDocumentRecord GetBySource(
        FbConnection connection,
        FbTransaction transaction,
        string debtType,
        string sourceType,
        string sourceId)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        return ReadBySource(connection, transaction, debtType, sourceType, sourceId);
    }

    /// <summary>
    /// Builds one row per party from active documents only, summing their amounts. Parties whose
    /// original and settled totals are both within a cent of zero are dropped. The rest are ordered
    /// by largest outstanding amount, then by name using the current culture, ignoring case.
    /// </summary>
    public IReadOnlyList<RetailDebtPartySummary> GetPartySummaries(string debtType)
    {
        EnsureSchema();
        debtType = NormalizeDebtType(debtType);
        using var connection = _factory.CreateConnection();
        // Passing a null party id to ReadDocuments leaves out the party filter, so every party's
        // active documents of this debt type are loaded and grouped in memory.
        return ReadDocuments(connection, null, debtType, null, activeOnly: true)
            .GroupBy(document => new { document.PartyType, document.PartyId })
            .Select(group =>
            {
                // Contact details come from the party's latest document: newest DocumentDate, then
                // newest UpdatedAt, then newest CreatedAt. A name changed on a newer document
                // therefore replaces the one shown for all of that party's debt.
                var first = group
                    .OrderByDescending(item => item.DocumentDate)
                    .ThenByDescending(item => item.UpdatedAt)
                    .ThenByDescending(item => item.CreatedAt)
                    .First();
                // The overdue total adds up only the outstanding part of documents flagged
                // overdue. Settled parts of those same documents are not counted.
                return new RetailDebtPartySummary
                {
                    DebtType = debtType,
                    PartyType = group.Key.PartyType,
                    PartyId = group.Key.PartyId,
                    PartyCode = first.PartyCode,
                    PartyName = first.PartyName,
                    PartyPhone = first.PartyPhone,
                    PartyAddress = first.PartyAddress,
                    SourceTotalAmount = group.Sum(item => item.EffectiveSourceTotalAmount),
                    InitialPaidAmount = group.Sum(item => item.InitialPaidAmount),
                    OriginalAmount = group.Sum(item => item.DocumentAmount),
                    SettledAmount = group.Sum(item => item.SettledAmount),
                    OutstandingAmount = group.Sum(item => item.OutstandingAmount),
                    OverdueAmount = group.Where(item => item.IsOverdue).Sum(item => item.OutstandingAmount),
                    LastTransactionAt = group.Max(item => item.LastActivityAt)
                };
            })
            .Where(item => item.OriginalAmount > MoneyTolerance || item.SettledAmount > MoneyTolerance)
            .OrderByDescending(item => item.OutstandingAmount)
            .ThenBy(item => item.PartyName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The party id is required, trimmed, and limited to 36 characters. Setting activeOnly to false
    /// also returns cancelled documents, which GetLedger needs.
    /// </summary>
    public IReadOnlyList<RetailDebtDocumentRecord> GetDocuments(
        string debtType,
        string partyId,
        bool activeOnly = true)
    {
        EnsureSchema();
        debtType = NormalizeDebtType(debtType);
        partyId = RequireText(partyId, "Mã đối tác", 36);
        using var connection = _factory.CreateConnection();
        return ReadDocuments(connection, null, debtType, partyId, activeOnly);
    }

    /// <summary>
    /// Returns the party's settlement entries, newest entry date first. Each entry's
    /// AllocatedAmount sums only its active allocations. Because CancelEntry cancels those
    /// allocations, a cancelled entry comes back with AllocatedAmount 0 while its Amount keeps the
    /// original total.
    /// </summary>
    public IReadOnlyList<RetailDebtEntryRecord> GetEntries(
        string debtType,
        string partyId,
        bool includeCanceled = true)
    {
        EnsureSchema();
        debtType = NormalizeDebtType(debtType);
        partyId = RequireText(partyId, "Mã đối tác", 36);

        using var connection = _factory.CreateConnection();
        using var command = connection.CreateCommand();
        // The status filter is pasted into the SQL text only when cancelled entries are excluded.
        // The @active parameter is always added because the SUM uses it either way.
        command.CommandText = $$"""
                               SELECT e.ID, e.ENTRY_NO, e.DEBT_TYPE, e.PARTY_TYPE, e.PARTY_ID,
                                      e.PARTY_CODE, e.PARTY_NAME, e.ENTRY_TYPE, e.ENTRY_DATE,
                                      e.PAYMENT_METHOD, e.AMOUNT, e.NOTE, e.CREATED_BY,
                                      e.CREATED_BY_NAME, e.STATUS, e.CREATED_AT, e.UPDATED_AT,
                                      e.CANCELED_AT, e.CANCELED_BY, e.CANCEL_REASON,
                                      COALESCE(SUM(CASE WHEN a.STATUS = @active THEN a.AMOUNT ELSE 0 END), 0)
                               FROM {{EntryTable}} e
                               LEFT JOIN {{AllocationTable}} a ON a.DEBT_ENTRY_ID = e.ID
                               WHERE e.DEBT_TYPE = @debtType
                                 AND e.PARTY_ID = @partyId
                                 {{(includeCanceled ? string.Empty : "AND e.STATUS = @active")}}
                               GROUP BY e.ID, e.ENTRY_NO, e.DEBT_TYPE, e.PARTY_TYPE, e.PARTY_ID,
                                        e.PARTY_CODE, e.PARTY_NAME, e.ENTRY_TYPE, e.ENTRY_DATE,
                                        e.PAYMENT_METHOD, e.AMOUNT, e.NOTE, e.CREATED_BY,
                                        e.CREATED_BY_NAME, e.STATUS, e.CREATED_AT, e.UPDATED_AT,
                                        e.CANCELED_AT, e.CANCELED_BY, e.CANCEL_REASON
                               ORDER BY e.ENTRY_DATE DESC, e.CREATED_AT DESC
                               """;
        command.Parameters.Add("@active", FbDbType.SmallInt).Value = ActiveStatus;
        command.Parameters.Add("@debtType", FbDbType.VarChar).Value = debtType;
        command.Parameters.Add("@partyId", FbDbType.VarChar).Value = partyId;

        var entries = new List<RetailDebtEntryRecord>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The column indexes here must match the SELECT order above. ReadEntry repeats the
            // same mapping for its own query.
            entries.Add(new RetailDebtEntryRecord
            {
                Id = ReadText(reader, 0),
                EntryNo = ReadText(reader, 1),
                DebtType = ReadText(reader, 2),
                PartyType = ReadText(reader, 3),
                PartyId = ReadText(reader, 4),
                PartyCode = ReadText(reader, 5),
                PartyName = ReadText(reader, 6),
                EntryType = ReadText(reader, 7),
                EntryDate = ReadDate(reader, 8),
                PaymentMethod = ReadText(reader, 9),
                Amount = ReadDecimal(reader, 10),
                Note = ReadText(reader, 11),
                CreatedBy = ReadText(reader, 12),
                CreatedByName = ReadText(reader, 13),
                Status = ReadInt(reader, 14),
                CreatedAt = ReadDate(reader, 15),
                UpdatedAt = ReadDate(reader, 16),
                CanceledAt = ReadNullableDate(reader, 17),
                CanceledBy = ReadText(reader, 18),
                CancelReason = ReadText(reader, 19),
                AllocatedAmount = ReadDecimal(reader, 20)
            });
        }

        return entries;
    }

    /// <summary>
    /// Builds a running-balance statement for one party from documents and entries, including
    /// cancelled ones. Each cancellation appears twice: as the original row and as a reversing row,
    /// so the two cancel out. Throws if the final running balance differs by more than a cent from
    /// the balance computed from active rows.
    /// </summary>
    public IReadOnlyList<RetailDebtLedgerRow> GetLedger(string debtType, string partyId)
    {
        EnsureSchema();
        debtType = NormalizeDebtType(debtType);
        partyId = RequireText(partyId, "Mã đối tác", 36);

        IReadOnlyList<RetailDebtDocumentRecord> documents;
        using (var connection = _factory.CreateConnection())
        {
            documents = ReadDocuments(connection, null, debtType, partyId, activeOnly: false);
        }

        // GetEntries opens a separate connection, and cancelled entries are included so their
        // reversal rows can be shown.
        var entries = GetEntries(debtType, partyId, includeCanceled: true);
        // Each row carries sort keys alongside it: the transaction time, the creation time, a
        // sequence rank, and the source id used as the final tiebreaker.
        var rawRows = new List<(DateTime TransactionAt, DateTime CreatedAt, int Sequence, string Identity, RetailDebtLedgerRow Row)>();
        var isReceivable = string.Equals(debtType, ReceivableType, StringComparison.OrdinalIgnoreCase);

        // The ranks used for ties are 10 for a document, 20 for an entry, 30 for an entry reversal
        // and 40 for a document reversal. With equal date and creation time, a charge lands before
        // the payments against it and before any reversal.
        foreach (var document in documents)
        {
            rawRows.Add((
                document.DocumentDate,
                document.CreatedAt,
                10,
                document.Id,
                new RetailDebtLedgerRow
                {
                    TransactionDate = document.DocumentDate,
                    ReferenceNo = document.SourceNo,
                    TransactionType = isReceivable ? "Bán hàng ghi nợ" : "Nhập hàng ghi nợ",
                    DebtIncrease = document.DocumentAmount,
                    StatusName = document.Status == ActiveStatus ? "Đang ghi nợ" : "Đã hủy",
                    Note = document.Note
                }));

            // A cancelled document keeps its original debt row and gains a reversing row on the
            // payment side for the same amount. Its net effect on the balance is therefore zero.
            if (document.Status != ActiveStatus)
            {
                // A null CanceledAt falls back to UpdatedAt, which CancelDocumentRow sets in the
                // same statement.
                var canceledAt = document.CanceledAt ?? document.UpdatedAt;
                rawRows.Add((
                    canceledAt,
                    canceledAt,
                    40,
                    document.Id,
                    new RetailDebtLedgerRow
                    {
                        TransactionDate = canceledAt,
                        ReferenceNo = document.SourceNo,
                        TransactionType = isReceivable ? "Hủy hóa đơn ghi nợ" : "Hủy phiếu nhập ghi nợ",
                        PaymentAmount = document.DocumentAmount,
                        StatusName = "Đảo công nợ",
                        Note = document.CancelReason
                    }));
            }
        }

        foreach (var entry in entries)
        {
            // An active entry counts only what is currently allocated. A cancelled entry's
            // allocations were cancelled with it, so its allocated sum is 0 and its stored Amount
            // is used instead. That way the payment row and the reversal below show the same
            // figure and net to zero.
            var effectiveAmount = entry.Status == ActiveStatus ? entry.AllocatedAmount : entry.Amount;
            rawRows.Add((
                entry.EntryDate,
                entry.CreatedAt,
                20,
                entry.Id,
                new RetailDebtLedgerRow
                {
                    TransactionDate = entry.EntryDate,
                    ReferenceNo = entry.EntryNo,
                    TransactionType = isReceivable ? "Thu nợ khách hàng" : "Trả nợ nhà cung cấp",
                    PaymentAmount = effectiveAmount,
                    StatusName = entry.Status == ActiveStatus ? "Đã ghi sổ" : "Đã hủy",
                    Note = entry.Note
                }));

            // The reversal of a cancelled entry is placed on the debt-increase side. It adds back
            // exactly the amount its payment row took off.
            if (entry.Status != ActiveStatus)
            {
                var canceledAt = entry.CanceledAt ?? entry.UpdatedAt;
                rawRows.Add((
                    canceledAt,
                    canceledAt,
                    30,
                    entry.Id,
                    new RetailDebtLedgerRow
                    {
                        TransactionDate = canceledAt,
                        ReferenceNo = entry.EntryNo,
                        TransactionType = isReceivable ? "Hủy phiếu thu nợ" : "Hủy phiếu trả nợ",
                        DebtIncrease = effectiveAmount,
                        StatusName = "Đảo thanh toán",
                        Note = entry.CancelReason
                    }));
            }
        }

        // Example: a 1,000,000 document on day 1 gives a balance of 1,000,000. A 400,000 receipt
        // on day 2 brings it to 600,000. If that receipt is later cancelled, its reversal row
        // restores 1,000,000.
        var runningBalance = 0m;
        var ledger = new List<RetailDebtLedgerRow>();
        // The first key compares calendar days only. Within one day, rows follow their creation
        // timestamp, so a reversal created later in the day sorts after the row it reverses. The
        // rank and the id only break exact ties.
        foreach (var item in rawRows
                     .OrderBy(item => item.TransactionAt.Date)
                     .ThenBy(item => item.CreatedAt)
                     .ThenBy(item => item.Sequence)
                     .ThenBy(item => item.Identity, StringComparer.OrdinalIgnoreCase))
        {
            runningBalance += item.Row.DebtIncrease - item.Row.PaymentAmount;
            item.Row.RunningBalance = runningBalance;
            ledger.Add(item.Row);
        }

        // This is the independent check. Active document amounts minus the allocated amounts of
        // active entries should equal the ledger's last balance, because every cancelled document
        // or entry contributes a matching pair of rows that sum to zero.
        var calculatedBalance = documents
            .Where(item => item.Status == ActiveStatus)
            .Sum(item => item.DocumentAmount)
            - entries.Where(item => item.Status == ActiveStatus).Sum(item => item.AllocatedAmount);
        if (Math.Abs(runningBalance - calculatedBalance) > MoneyTolerance)
        {
            throw new InvalidOperationException("Dữ liệu sổ công nợ không khớp với số dư chứng từ.");
        }

        return ledger;
    }

    /// <summary>
    /// Runs the transactional overload in a transaction of its own. Any exception, including a
    /// validation failure, rolls back every write before it is rethrown.
    /// </summary>
    public RetailDebtDocumentRecord UpsertSourceDebt(RetailDebtSourceRequest request)
    {
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        using var transaction = connection.BeginTransaction();
        try
        {
            var document = UpsertSourceDebt(connection, transaction, request);
            transaction.Commit();
            return document;
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Creates, updates, reactivates or cancels the debt document tied to one source document, so
    /// the debt follows the source. A debt of a cent or less means there is no debt: an active
    /// document is cancelled and the method returns null. Otherwise it inserts a new document or
    /// rewrites the existing one, then reads it back inside the same transaction.
    /// </summary>
    public RetailDebtDocumentRecord UpsertSourceDebt(
        FbConnection connection,
        FbTransaction transaction,
        RetailDebtSourceRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Validation and normalisation happen before any database access. A mismatched party type
        // or inconsistent totals therefore fail without a query being run.
        var normalized = NormalizeSource(request);
        var existing = ReadBySource(
            connection,
            transaction,
            normalized.DebtType,
            normalized.SourceType,
            normalized.SourceId);

        // Example: debt 0.01 with an existing active document. If no payment has been allocated,
        // the document is cancelled with a fixed reason. If anything has been allocated, the
        // method throws and nothing changes.
        if (normalized.DebtAmount <= MoneyTolerance)
        {
            if (existing is not null && existing.Status == ActiveStatus)
            {
                EnsureNoSettlement(
                    connection,
                    transaction,
                    existing.Id,
                    "Không thể bỏ công nợ vì chứng từ đã phát sinh thu hoặc trả nợ.");
                CancelDocumentRow(connection, transaction, existing.Id, normalized.CreatedBy, "Chứng từ không còn số dư công nợ");
            }

            // It also returns null when no document existed or the existing one was already
            // cancelled. In both cases nothing is written.
            return null;
        }

        if (existing is null)
        {
            // New ids are upper-case, hyphenated GUID strings, the same format used for entries
            // and allocations.
            var id = Guid.NewGuid().ToString("D").ToUpperInvariant();
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                                 INSERT INTO WELMEDEX_RETAIL_DEBT_DOCUMENT
                                     (ID, DEBT_TYPE, PARTY_TYPE, PARTY_ID, PARTY_CODE, PARTY_NAME,
                                      PARTY_PHONE, PARTY_ADDRESS, SOURCE_TYPE, SOURCE_ID, SOURCE_NO,
                                      DOCUMENT_DATE, DUE_DATE, DOCUMENT_AMOUNT, SOURCE_TOTAL_AMOUNT,
                                      INITIAL_PAID_AMOUNT, INITIAL_PAYMENT_METHOD, NOTE, STATUS,
                                      CREATED_AT, UPDATED_AT, CANCELED_AT, CANCELED_BY, CANCEL_REASON)
                                 VALUES
                                     (@id, @debtType, @partyType, @partyId, @partyCode, @partyName,
                                      @partyPhone, @partyAddress, @sourceType, @sourceId, @sourceNo,
                                      @documentDate, @dueDate, @amount, @sourceTotal, @initialPaid,
                                      @initialMethod, @note, @status,
                                      CURRENT_TIMESTAMP, CURRENT_TIMESTAMP, NULL, NULL, NULL)
                                 """;
            AddSourceParameters(command, normalized, id);
            command.Parameters.Add("@status", FbDbType.SmallInt).Value = ActiveStatus;
            command.ExecuteNonQuery();
            return ReadDocument(connection, transaction, id);
        }

        // The guards below apply only to an existing document, whether it is active or cancelled.
        // Allocated here means active allocations of active entries.
        var allocated = GetAllocatedAmount(connection, transaction, existing.Id);
        if (allocated > MoneyTolerance
            && !string.Equals(existing.PartyId, normalized.PartyId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Không thể đổi khách hàng hoặc nhà cung cấp vì chứng từ đã phát sinh thu/trả nợ. Vui lòng hủy phiếu thanh toán liên quan trước.");
        }

        // The earliest active settlement date limits how far the document date may move. The
        // document date may be moved earlier, or to that same day, but not later. This keeps the
        // rule in CreateSettlement that a payment cannot predate its document.
        var firstSettlementDate = GetFirstSettlementDate(connection, transaction, existing.Id);
        if (firstSettlementDate.HasValue
            && normalized.DocumentDate.Date > firstSettlementDate.Value.Date)
        {
            throw new InvalidOperationException(
                "Ngày chứng từ không được sau ngày thu/trả nợ đã ghi sổ.");
        }

        // Example: allocations total 500. A new debt of 499.995 passes, because 499.995 + 0.01 is
        // not below 500. A debt of 499.98 is rejected. Shrinking the debt below what was already
        // paid needs those payment entries cancelled first.
        if (normalized.DebtAmount + MoneyTolerance < allocated)
        {
            throw new InvalidOperationException(
                $"Số tiền công nợ mới ({WelmeDex.Core.Formatting.MoneyFormatter.FormatCurrency(normalized.DebtAmount)}) nhỏ hơn số đã thu/trả ({WelmeDex.Core.Formatting.MoneyFormatter.FormatCurrency(allocated)}). Vui lòng hủy phiếu thu/chi liên quan trước.");
        }

        // The update rewrites party, dates, amounts and note, and forces the status back to active
        // while clearing the cancel fields. A previously cancelled document with a positive debt
        // is therefore reinstated under its original id. Debt type, source type and source id are
        // left as they were.
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                                 UPDATE WELMEDEX_RETAIL_DEBT_DOCUMENT
                                 SET PARTY_TYPE = @partyType, PARTY_ID = @partyId, PARTY_CODE = @partyCode,
                                     PARTY_NAME = @partyName, PARTY_PHONE = @partyPhone, PARTY_ADDRESS = @partyAddress,
                                     SOURCE_NO = @sourceNo, DOCUMENT_DATE = @documentDate, DUE_DATE = @dueDate,
                                     DOCUMENT_AMOUNT = @amount, SOURCE_TOTAL_AMOUNT = @sourceTotal,
                                     INITIAL_PAID_AMOUNT = @initialPaid, INITIAL_PAYMENT_METHOD = @initialMethod,
                                     NOTE = @note, STATUS = @status,
                                     UPDATED_AT = CURRENT_TIMESTAMP, CANCELED_AT = NULL,
                                     CANCELED_BY = NULL, CANCEL_REASON = NULL
                                 WHERE ID = @id
                                 """;
            AddSourceParameters(command, normalized, existing.Id);
            command.Parameters.Add("@status", FbDbType.SmallInt).Value = ActiveStatus;
            command.ExecuteNonQuery();
        }

        return ReadDocument(connection, transaction, existing.Id);
    }

    /// <summary>
    /// Transaction wrapper for the overload below, with the same commit-or-rollback pattern as
    /// UpsertSourceDebt.
    /// </summary>
    public RetailDebtEntryRecord CreateSettlement(RetailDebtSettlementRequest request)
    {
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        using var transaction = connection.BeginTransaction();
        try
        {
            var entry = CreateSettlement(connection, transaction, request);
            transaction.Commit();
            return entry;
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Records one receipt or payment entry for a party and splits it across that party's active
    /// documents of the same debt type. It checks every allocation before any insert. It then
    /// writes the entry with the summed amount, writes one allocation row per document, and reads
    /// the entry back.
    /// </summary>
    public RetailDebtEntryRecord CreateSettlement(
        FbConnection connection,
        FbTransaction transaction,
        RetailDebtSettlementRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var debtType = NormalizeDebtType(request.DebtType);
        // The party type is derived from the debt type instead of being taken from the request, so
        // the entry is always written as a customer or supplier entry to match.
        var expectedPartyType = debtType == ReceivableType ? CustomerPartyType : SupplierPartyType;
        var partyId = RequireText(request.PartyId, "Mã đối tác", 36);
        var partyName = RequireText(request.PartyName, "Tên đối tác", 200);
        var partyCode = NormalizeOptional(request.PartyCode, 20, "Mã đối tác");
        // Lines of a cent or less are dropped before their document id is checked. The rest are
        // merged per document id, ignoring case. Example: lines A 100, a 50, B 0.005 become a
        // single allocation A 150, and B is ignored. Merging also keeps a document from being
        // checked against its outstanding amount once per duplicated line.
        var allocations = request.Allocations
            .Where(item => item.Amount > MoneyTolerance)
            .GroupBy(item => RequireText(item.DebtDocumentId, "Mã chứng từ công nợ", 36), StringComparer.OrdinalIgnoreCase)
            .Select(group => new RetailDebtAllocationRequest(group.Key, group.Sum(item => item.Amount)))
            .ToList();
        if (allocations.Count == 0)
        {
            throw new InvalidOperationException("Vui lòng nhập số tiền thu/trả cho ít nhất một chứng từ.");
        }

        // The entry's AMOUNT is this sum of allocations, so an active entry's Amount and
        // AllocatedAmount start equal.
        var totalAmount = allocations.Sum(item => item.Amount);
        foreach (var allocation in allocations)
        {
            // Each document is re-read inside the transaction, so the checks see payments written
            // earlier in the same transaction.
            var document = ReadDocument(connection, transaction, allocation.DebtDocumentId)
                ?? throw new InvalidOperationException("Không tìm thấy chứng từ công nợ được chọn.");
            // A document of another party, another debt type, or one already cancelled rejects the
            // whole request. No partial entry is written.
            if (document.Status != ActiveStatus
                || !string.Equals(document.DebtType, debtType, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(document.PartyType, expectedPartyType, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(document.PartyId, partyId, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Chứng từ công nợ không thuộc đúng đối tác hoặc đã bị hủy.");
            }
            // Compares calendar days only, so a payment dated the same day as its document is
            // allowed.
            if (request.EntryDate.Date < document.DocumentDate.Date)
            {
                throw new InvalidOperationException(
                    $"Ngày thu/trả nợ không được trước ngày chứng từ {document.SourceNo}.");
            }

            // Outstanding is the document amount minus active allocations of active entries.
            // Example: document 1,000 with 700 allocated leaves 300. An allocation of 300.01 is
            // allowed, while 300.02 is rejected.
            var outstanding = document.DocumentAmount - GetAllocatedAmount(connection, transaction, document.Id);
            if (allocation.Amount > outstanding + MoneyTolerance)
            {
                throw new InvalidOperationException(
                    $"Số tiền phân bổ cho {document.SourceNo} vượt số còn nợ {WelmeDex.Core.Formatting.MoneyFormatter.FormatCurrency(Math.Max(0, outstanding))}.");
            }
        }

        var entryId = Guid.NewGuid().ToString("D").ToUpperInvariant();
        // The entry number is computed inside this transaction from the entry numbers already
        // stored.
        var entryNo = GetNextEntryNo(connection, transaction, debtType);
        var entryType = debtType == ReceivableType
            ? CustomerReceiptEntryType
            : SupplierPaymentEntryType;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                                 INSERT INTO WELMEDEX_RETAIL_DEBT_ENTRY
                                     (ID, ENTRY_NO, DEBT_TYPE, PARTY_TYPE, PARTY_ID, PARTY_CODE, PARTY_NAME,
                                      ENTRY_TYPE, ENTRY_DATE, PAYMENT_METHOD, AMOUNT, NOTE,
                                      CREATED_BY, CREATED_BY_NAME, STATUS, CREATED_AT, UPDATED_AT,
                                      CANCELED_AT, CANCELED_BY, CANCEL_REASON)
                                 VALUES
                                     (@id, @entryNo, @debtType, @partyType, @partyId, @partyCode, @partyName,
                                      @entryType, @entryDate, @paymentMethod, @amount, @note,
                                      @createdBy, @createdByName, @status, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP,
                                      NULL, NULL, NULL)
                                 """;
            command.Parameters.Add("@id", FbDbType.VarChar).Value = entryId;
            command.Parameters.Add("@entryNo", FbDbType.VarChar).Value = entryNo;
            command.Parameters.Add("@debtType", FbDbType.VarChar).Value = debtType;
            command.Parameters.Add("@partyType", FbDbType.VarChar).Value = expectedPartyType;
            command.Parameters.Add("@partyId", FbDbType.VarChar).Value = partyId;
            command.Parameters.Add("@partyCode", FbDbType.VarChar).Value = ToDb(partyCode);
            command.Parameters.Add("@partyName", FbDbType.VarChar).Value = partyName;
            command.Parameters.Add("@entryType", FbDbType.VarChar).Value = entryType;
            command.Parameters.Add("@entryDate", FbDbType.TimeStamp).Value = request.EntryDate;
            command.Parameters.Add("@paymentMethod", FbDbType.VarChar).Value = ToDb(
                ToPaymentMethodCode(request.PaymentMethod));
            // The note, creator and creator name are trimmed and length-checked. Blank values are
            // stored as NULL through ToDb.
            command.Parameters.Add("@amount", FbDbType.Decimal).Value = totalAmount;
            command.Parameters.Add("@note", FbDbType.VarChar).Value = ToDb(
                NormalizeOptional(request.Note, 1000, "Ghi chú"));
            command.Parameters.Add("@createdBy", FbDbType.VarChar).Value = ToDb(
                NormalizeOptional(request.CreatedBy, 144, "Mã nhân viên"));
            command.Parameters.Add("@createdByName", FbDbType.VarChar).Value = ToDb(
                NormalizeOptional(request.CreatedByName, 150, "Tên nhân viên"));
            command.Parameters.Add("@status", FbDbType.SmallInt).Value = ActiveStatus;
            command.ExecuteNonQuery();
        }

        // Each allocation row gets its own id and starts active. GetAllocatedAmount counts an
        // allocation only while both it and this entry stay active.
        foreach (var allocation in allocations)
        {
            using var allocationCommand = connection.CreateCommand();
            allocationCommand.Transaction = transaction;
            allocationCommand.CommandText = """
                                          INSERT INTO WELMEDEX_RETAIL_DEBT_ALLOC
                                              (ID, DEBT_DOCUMENT_ID, DEBT_ENTRY_ID, AMOUNT, STATUS, CREATED_AT, UPDATED_AT)
                                          VALUES
                                              (@id, @documentId, @entryId, @amount, @status, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)
                                          """;
            allocationCommand.Parameters.Add("@id", FbDbType.VarChar).Value = Guid.NewGuid().ToString("D").ToUpperInvariant();
            allocationCommand.Parameters.Add("@documentId", FbDbType.VarChar).Value = allocation.DebtDocumentId;
            allocationCommand.Parameters.Add("@entryId", FbDbType.VarChar).Value = entryId;
            allocationCommand.Parameters.Add("@amount", FbDbType.Decimal).Value = allocation.Amount;
            allocationCommand.Parameters.Add("@status", FbDbType.SmallInt).Value = ActiveStatus;
            allocationCommand.ExecuteNonQuery();
        }

        // Reading the entry back returns the stored entry number and timestamps together with the
        // allocated sum.
        return ReadEntry(connection, transaction, entryId)
            ?? throw new InvalidOperationException("Không thể đọc lại phiếu công nợ vừa lưu.");
    }

    /// <summary>
    /// Cancels a settlement entry and all of its active allocations in one transaction, which frees
    /// those amounts on their documents. The reason is required and limited to 500 characters. The
    /// entry id is limited to 36.
    /// </summary>
    public void CancelEntry(string entryId, string canceledBy, string reason)
    {
        EnsureSchema();
        entryId = RequireText(entryId, "Mã phiếu công nợ", 36);
        reason = RequireText(reason, "Lý do hủy", 500);
        using var connection = _factory.CreateConnection();
        using var transaction = connection.BeginTransaction();
        try
        {
            // Allocations are cancelled first. If the entry update below affects no row, the
            // exception triggers a rollback that also undoes this step.
            using (var allocationCommand = connection.CreateCommand())
            {
                allocationCommand.Transaction = transaction;
                allocationCommand.CommandText = """
                                               UPDATE WELMEDEX_RETAIL_DEBT_ALLOC
                                               SET STATUS = @canceled, UPDATED_AT = CURRENT_TIMESTAMP
                                               WHERE DEBT_ENTRY_ID = @entryId AND STATUS = @active
                                               """;
                allocationCommand.Parameters.Add("@canceled", FbDbType.SmallInt).Value = CanceledStatus;
                allocationCommand.Parameters.Add("@active", FbDbType.SmallInt).Value = ActiveStatus;
                allocationCommand.Parameters.Add("@entryId", FbDbType.VarChar).Value = entryId;
                allocationCommand.ExecuteNonQuery();
            }

            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = """
                                     UPDATE WELMEDEX_RETAIL_DEBT_ENTRY
                                     SET STATUS = @canceled, CANCELED_AT = CURRENT_TIMESTAMP,
                                         CANCELED_BY = @canceledBy, CANCEL_REASON = @reason,
                                         UPDATED_AT = CURRENT_TIMESTAMP
                                     WHERE ID = @id AND STATUS = @active
                                     """;
                command.Parameters.Add("@canceled", FbDbType.SmallInt).Value = CanceledStatus;
                command.Parameters.Add("@active", FbDbType.SmallInt).Value = ActiveStatus;
                command.Parameters.Add("@canceledBy", FbDbType.VarChar).Value = ToDb(
                    NormalizeOptional(canceledBy, 144, "Người hủy"));
                command.Parameters.Add("@reason", FbDbType.VarChar).Value = reason;
                command.Parameters.Add("@id", FbDbType.VarChar).Value = entryId;
                // Zero affected rows means the id does not exist or the entry is already
                // cancelled. Both cases throw, so a repeated cancel is reported and not ignored.
                if (command.ExecuteNonQuery() == 0)
                {
                    throw new InvalidOperationException("Phiếu công nợ không tồn tại hoặc đã bị hủy.");
                }
            }

            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Cancels the active debt document of a source inside the caller's transaction. It commits
    /// nothing itself. A missing or already cancelled document is a silent no-op, and a document
    /// with any payment allocated throws before anything is written.
    /// </summary>
    public void CancelSourceDebt(
        FbConnection connection,
        FbTransaction transaction,
        string debtType,
        string sourceType,
        string sourceId,
        string canceledBy,
        string reason)
    {
        var document = ReadBySource(connection, transaction, debtType, sourceType, sourceId);
        if (document is null || document.Status != ActiveStatus)
        {
            return;
        }

        EnsureNoSettlement(
            connection,
            transaction,
            document.Id,
            "Chứng từ đã phát sinh thu/trả nợ. Vui lòng hủy các phiếu công nợ liên quan trước.");
        CancelDocumentRow(connection, transaction, document.Id, canceledBy, reason);
    }

    /// <summary>
    /// Returns the active allocated total for a source's document, or 0 when the source has no
    /// document. The document's own status is not checked.
    /// </summary>
    public decimal GetSourceSettledAmount(
        FbConnection connection,
        FbTransaction transaction,
        string debtType,
        string sourceType,
        string sourceId)
    {
        var document = ReadBySource(connection, transaction, debtType, sourceType, sourceId);
        return document is null ? 0m : GetAllocatedAmount(connection, transaction, document.Id);
    }

    /// <summary>
    /// Loads documents with their settled amount and latest settlement date computed by the same
    /// joins and filters as ReadDocument. The newest document date comes first. The party filter is
    /// added only when a party id is given, and GetPartySummaries relies on that to load every
    /// party.
    /// </summary>
    private static IReadOnlyList<RetailDebtDocumentRecord> ReadDocuments(
        FbConnection connection,
        FbTransaction transaction,
        string debtType,
        string partyId,
        bool activeOnly)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Because of the LEFT JOINs a document with no allocations still returns one row, with a
        // settled sum of 0 and a NULL last settlement date. The column order must stay in step
        // with MapDocument.
        command.CommandText = $"""
                              SELECT d.ID, d.DEBT_TYPE, d.PARTY_TYPE, d.PARTY_ID, d.PARTY_CODE,
                                     d.PARTY_NAME, d.PARTY_PHONE, d.PARTY_ADDRESS, d.SOURCE_TYPE,
                                     d.SOURCE_ID, d.SOURCE_NO, d.DOCUMENT_DATE, d.DUE_DATE,
                                     d.DOCUMENT_AMOUNT, d.SOURCE_TOTAL_AMOUNT, d.INITIAL_PAID_AMOUNT,
                                     d.INITIAL_PAYMENT_METHOD, d.NOTE, d.STATUS, d.CREATED_AT, d.UPDATED_AT,
                                     d.CANCELED_AT, d.CANCELED_BY, d.CANCEL_REASON,
                                     COALESCE(SUM(CASE WHEN a.STATUS = @active AND e.STATUS = @active THEN a.AMOUNT ELSE 0 END), 0),
                                     MAX(CASE WHEN a.STATUS = @active AND e.STATUS = @active THEN e.ENTRY_DATE ELSE NULL END)
                              FROM {DocumentTable} d
                              LEFT JOIN {AllocationTable} a ON a.DEBT_DOCUMENT_ID = d.ID
                              LEFT JOIN {EntryTable} e ON e.ID = a.DEBT_ENTRY_ID
                              WHERE d.DEBT_TYPE = @debtType
                                {(string.IsNullOrWhiteSpace(partyId) ? string.Empty : "AND d.PARTY_ID = @partyId")}
                                {(activeOnly ? "AND d.STATUS = @active" : string.Empty)}
                              GROUP BY d.ID, d.DEBT_TYPE, d.PARTY_TYPE, d.PARTY_ID, d.PARTY_CODE,
                                       d.PARTY_NAME, d.PARTY_PHONE, d.PARTY_ADDRESS, d.SOURCE_TYPE,
                                       d.SOURCE_ID, d.SOURCE_NO, d.DOCUMENT_DATE, d.DUE_DATE,
                                       d.DOCUMENT_AMOUNT, d.SOURCE_TOTAL_AMOUNT, d.INITIAL_PAID_AMOUNT,
                                       d.INITIAL_PAYMENT_METHOD, d.NOTE, d.STATUS, d.CREATED_AT, d.UPDATED_AT,
                                       d.CANCELED_AT, d.CANCELED_BY, d.CANCEL_REASON
                              ORDER BY d.DOCUMENT_DATE DESC, d.CREATED_AT DESC
                              """;
        command.Parameters.Add("@active", FbDbType.SmallInt).Value = ActiveStatus;
        command.Parameters.Add("@debtType", FbDbType.VarChar).Value = debtType;
        // The @partyId parameter is added only when the SQL text above contains it, and the same
        // condition decides both.
        if (!string.IsNullOrWhiteSpace(partyId))
        {
            command.Parameters.Add("@partyId", FbDbType.VarChar).Value = partyId;
        }

        var documents = new List<RetailDebtDocumentRecord>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            documents.Add(MapDocument(reader));
        }

        return documents;
    }

    /// <summary>
    /// Validates the lookup key the same way NormalizeSource does, apart from upper-casing. The
    /// source type is limited to 30 characters and the source id to 144. It then finds a matching
    /// id and loads the full document through ReadDocument.
    /// </summary>
    private static RetailDebtDocumentRecord? ReadBySource(
        FbConnection connection,
        FbTransaction? transaction,
        string debtType,
        string sourceType,
        string sourceId)
    {
        debtType = NormalizeDebtType(debtType);
        sourceType = RequireText(sourceType, "Loại chứng từ nguồn", 30);
        sourceId = RequireText(sourceId, "Mã chứng từ nguồn", 144);

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // FIRST 1 picks one row if several documents share the same debt type, source type and
        // source id.
        command.CommandText = """
                             SELECT FIRST 1 ID
                             FROM WELMEDEX_RETAIL_DEBT_DOCUMENT
                             WHERE DEBT_TYPE = @debtType AND SOURCE_TYPE = @sourceType AND SOURCE_ID = @sourceId
                             """;
        command.Parameters.Add("@debtType", FbDbType.VarChar).Value = debtType;
        command.Parameters.Add("@sourceType", FbDbType.VarChar).Value = sourceType;
        command.Parameters.Add("@sourceId", FbDbType.VarChar).Value = sourceId;
        var value = command.ExecuteScalar();
        if (value is null || value is DBNull)
        {
            return null;
        }

        // The id is converted to text and trimmed before the full read.
        return ReadDocument(connection, transaction, Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty);
    }

    /// <summary>
    /// Loads one document by id in the given transaction, or returns null. Settled amounts count
    /// only allocations where both the allocation and its entry are active. The latest such entry
    /// date is returned as the last settlement time.
    /// </summary>
    private static RetailDebtDocumentRecord? ReadDocument(
        FbConnection connection,
        FbTransaction? transaction,
        string documentId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
                             SELECT d.ID, d.DEBT_TYPE, d.PARTY_TYPE, d.PARTY_ID, d.PARTY_CODE,
                                    d.PARTY_NAME, d.PARTY_PHONE, d.PARTY_ADDRESS, d.SOURCE_TYPE,
                                    d.SOURCE_ID, d.SOURCE_NO, d.DOCUMENT_DATE, d.DUE_DATE,
                                    d.DOCUMENT_AMOUNT, d.SOURCE_TOTAL_AMOUNT, d.INITIAL_PAID_AMOUNT,
                                    d.INITIAL_PAYMENT_METHOD, d.NOTE, d.STATUS, d.CREATED_AT, d.UPDATED_AT,
                                    d.CANCELED_AT, d.CANCELED_BY, d.CANCEL_REASON,
                                    COALESCE(SUM(CASE WHEN a.STATUS = @active AND e.STATUS = @active THEN a.AMOUNT ELSE 0 END), 0),
                                    MAX(CASE WHEN a.STATUS = @active AND e.STATUS = @active THEN e.ENTRY_DATE ELSE NULL END)
                             FROM WELMEDEX_RETAIL_DEBT_DOCUMENT d
                             LEFT JOIN WELMEDEX_RETAIL_DEBT_ALLOC a ON a.DEBT_DOCUMENT_ID = d.ID
                             LEFT JOIN WELMEDEX_RETAIL_DEBT_ENTRY e ON e.ID = a.DEBT_ENTRY_ID
                             WHERE d.ID = @id
                             GROUP BY d.ID, d.DEBT_TYPE, d.PARTY_TYPE, d.PARTY_ID, d.PARTY_CODE,
                                      d.PARTY_NAME, d.PARTY_PHONE, d.PARTY_ADDRESS, d.SOURCE_TYPE,
                                      d.SOURCE_ID, d.SOURCE_NO, d.DOCUMENT_DATE, d.DUE_DATE,
                                      d.DOCUMENT_AMOUNT, d.SOURCE_TOTAL_AMOUNT, d.INITIAL_PAID_AMOUNT,
                                      d.INITIAL_PAYMENT_METHOD, d.NOTE, d.STATUS, d.CREATED_AT, d.UPDATED_AT,
                                      d.CANCELED_AT, d.CANCELED_BY, d.CANCEL_REASON
                             """;
        command.Parameters.Add("@active", FbDbType.SmallInt).Value = ActiveStatus;
        command.Parameters.Add("@id", FbDbType.VarChar).Value = documentId;
        using var reader = command.ExecuteReader();
        return reader.Read() ? MapDocument(reader) : null;
    }

    /// <summary>
    /// Loads one entry by id with the sum of its active allocations. It returns null when the id is
    /// not found. CreateSettlement uses it to return what it just wrote.
    /// </summary>
    private static RetailDebtEntryRecord? ReadEntry(
        FbConnection connection,
        FbTransaction? transaction,
        string entryId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The entry's own status is not part of the sum, so a cancelled entry whose allocations
        // were cancelled with it reports 0.
        command.CommandText = """
                             SELECT e.ID, e.ENTRY_NO, e.DEBT_TYPE, e.PARTY_TYPE, e.PARTY_ID,
                                    e.PARTY_CODE, e.PARTY_NAME, e.ENTRY_TYPE, e.ENTRY_DATE,
                                    e.PAYMENT_METHOD, e.AMOUNT, e.NOTE, e.CREATED_BY,
                                    e.CREATED_BY_NAME, e.STATUS, e.CREATED_AT, e.UPDATED_AT,
                                    e.CANCELED_AT, e.CANCELED_BY, e.CANCEL_REASON,
                                    COALESCE(SUM(CASE WHEN a.STATUS = @active THEN a.AMOUNT ELSE 0 END), 0)
                             FROM WELMEDEX_RETAIL_DEBT_ENTRY e
                             LEFT JOIN WELMEDEX_RETAIL_DEBT_ALLOC a ON a.DEBT_ENTRY_ID = e.ID
                             WHERE e.ID = @id
                             GROUP BY e.ID, e.ENTRY_NO, e.DEBT_TYPE, e.PARTY_TYPE, e.PARTY_ID,
                                      e.PARTY_CODE, e.PARTY_NAME, e.ENTRY_TYPE, e.ENTRY_DATE,
                                      e.PAYMENT_METHOD, e.AMOUNT, e.NOTE, e.CREATED_BY,
                                      e.CREATED_BY_NAME, e.STATUS, e.CREATED_AT, e.UPDATED_AT,
                                      e.CANCELED_AT, e.CANCELED_BY, e.CANCEL_REASON
                             """;
        command.Parameters.Add("@active", FbDbType.SmallInt).Value = ActiveStatus;
        command.Parameters.Add("@id", FbDbType.VarChar).Value = entryId;
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        return new RetailDebtEntryRecord
        {
            Id = ReadText(reader, 0),
            EntryNo = ReadText(reader, 1),
            DebtType = ReadText(reader, 2),
            PartyType = ReadText(reader, 3),
            PartyId = ReadText(reader, 4),
            PartyCode = ReadText(reader, 5),
            PartyName = ReadText(reader, 6),
            EntryType = ReadText(reader, 7),
            EntryDate = ReadDate(reader, 8),
            PaymentMethod = ReadText(reader, 9),
            Amount = ReadDecimal(reader, 10),
            Note = ReadText(reader, 11),
            CreatedBy = ReadText(reader, 12),
            CreatedByName = ReadText(reader, 13),
            Status = ReadInt(reader, 14),
            CreatedAt = ReadDate(reader, 15),
            UpdatedAt = ReadDate(reader, 16),
            CanceledAt = ReadNullableDate(reader, 17),
            CanceledBy = ReadText(reader, 18),
            CancelReason = ReadText(reader, 19),
            AllocatedAmount = ReadDecimal(reader, 20)
        };
    }

    /// <summary>
    /// The ordinals 0 to 25 follow the SELECT lists of ReadDocuments and ReadDocument. Column 24 is
    /// the active settled sum and column 25 the latest active settlement date.
    /// </summary>
    private static RetailDebtDocumentRecord MapDocument(FbDataReader reader)
    {
        return new RetailDebtDocumentRecord
        {
            Id = ReadText(reader, 0),
            DebtType = ReadText(reader, 1),
            PartyType = ReadText(reader, 2),
            PartyId = ReadText(reader, 3),
            PartyCode = ReadText(reader, 4),
            PartyName = ReadText(reader, 5),
            PartyPhone = ReadText(reader, 6),
            PartyAddress = ReadText(reader, 7),
            SourceType = ReadText(reader, 8),
            SourceId = ReadText(reader, 9),
            SourceNo = ReadText(reader, 10),
            DocumentDate = ReadDate(reader, 11),
            DueDate = ReadNullableDate(reader, 12),
            DocumentAmount = ReadDecimal(reader, 13),
            SourceTotalAmount = ReadDecimal(reader, 14),
            InitialPaidAmount = ReadDecimal(reader, 15),
            InitialPaymentMethod = ReadText(reader, 16),
            Note = ReadText(reader, 17),
            Status = ReadInt(reader, 18),
            CreatedAt = ReadDate(reader, 19),
            UpdatedAt = ReadDate(reader, 20),
            CanceledAt = ReadNullableDate(reader, 21),
            CanceledBy = ReadText(reader, 22),
            CancelReason = ReadText(reader, 23),
            SettledAmount = ReadDecimal(reader, 24),
            LastSettlementAt = ReadNullableDate(reader, 25)
        };
    }

    /// <summary>
    /// Sums the allocations of one document that are active and belong to an active entry. The
    /// document's own status is not checked. COALESCE turns the empty case into 0 rather than NULL.
    /// </summary>
    private static decimal GetAllocatedAmount(FbConnection connection, FbTransaction? transaction, string documentId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
                             SELECT COALESCE(SUM(a.AMOUNT), 0)
                             FROM WELMEDEX_RETAIL_DEBT_ALLOC a
                             INNER JOIN WELMEDEX_RETAIL_DEBT_ENTRY e ON e.ID = a.DEBT_ENTRY_ID AND e.STATUS = @active
                             WHERE a.DEBT_DOCUMENT_ID = @documentId AND a.STATUS = @active
                             """;
        command.Parameters.Add("@active", FbDbType.SmallInt).Value = ActiveStatus;
        command.Parameters.Add("@documentId", FbDbType.VarChar).Value = documentId;
        // The fallback to 0 covers a null scalar. With COALESCE in the SQL, the driver returns a
        // number even when no allocation matches.
        return Convert.ToDecimal(command.ExecuteScalar() ?? 0m, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the earliest entry date among active allocations of active entries for the document.
    /// MIN over no rows yields NULL, which becomes null here.
    /// </summary>
    private static DateTime? GetFirstSettlementDate(
        FbConnection connection,
        FbTransaction? transaction,
        string documentId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
                             SELECT MIN(e.ENTRY_DATE)
                             FROM WELMEDEX_RETAIL_DEBT_ALLOC a
                             INNER JOIN WELMEDEX_RETAIL_DEBT_ENTRY e ON e.ID = a.DEBT_ENTRY_ID
                             WHERE a.DEBT_DOCUMENT_ID = @documentId
                               AND a.STATUS = @active
                               AND e.STATUS = @active
                             """;
        command.Parameters.Add("@documentId", FbDbType.VarChar).Value = documentId;
        command.Parameters.Add("@active", FbDbType.SmallInt).Value = ActiveStatus;
        var value = command.ExecuteScalar();
        return value is null || value is DBNull
            ? null
            : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Throws the given message when the document has more than a cent allocated. Callers run it
    /// before cancelling a document.
    /// </summary>
    private static void EnsureNoSettlement(
        FbConnection connection,
        FbTransaction? transaction,
        string documentId,
        string errorMessage)
    {
        if (GetAllocatedAmount(connection, transaction, documentId) > MoneyTolerance)
        {
            throw new InvalidOperationException(errorMessage);
        }
    }

    /// <summary>
    /// Marks a document cancelled, stamping the time, user and reason. Only an active row is
    /// changed, and the affected-row count is not checked, so cancelling an already cancelled
    /// document changes nothing and raises no error.
    /// </summary>
    private static void CancelDocumentRow(
        FbConnection connection,
        FbTransaction? transaction,
        string documentId,
        string? canceledBy,
        string reason)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // A blank canceller or reason is stored as NULL. Either value over its limit throws before
        // the update runs.
        command.CommandText = """
                             UPDATE WELMEDEX_RETAIL_DEBT_DOCUMENT
                             SET STATUS = @canceled, CANCELED_AT = CURRENT_TIMESTAMP,
                                 CANCELED_BY = @canceledBy, CANCEL_REASON = @reason,
                                 UPDATED_AT = CURRENT_TIMESTAMP
                             WHERE ID = @id AND STATUS = @active
                             """;
        command.Parameters.Add("@canceled", FbDbType.SmallInt).Value = CanceledStatus;
        command.Parameters.Add("@active", FbDbType.SmallInt).Value = ActiveStatus;
        command.Parameters.Add("@canceledBy", FbDbType.VarChar).Value = ToDb(
            NormalizeOptional(canceledBy, 144, "Người hủy"));
        command.Parameters.Add("@reason", FbDbType.VarChar).Value = ToDb(
            NormalizeOptional(reason, 500, "Lý do hủy"));
        command.Parameters.Add("@id", FbDbType.VarChar).Value = documentId;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Produces the next entry number for a debt type: PT for receivables, PC for payables,
    /// followed by a five-digit counter. Example: existing numbers PT00007, PT00012 and PTX1 give
    /// PT00013. From 100000 up, D5 prints every digit, so the number simply gets longer.
    /// </summary>
    private static string GetNextEntryNo(
        FbConnection connection,
        FbTransaction transaction,
        string debtType)
    {
        var prefix = debtType == ReceivableType ? "PT" : "PC";
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Every entry number with the prefix is read and the maximum is taken in C#, not in SQL.
        // This way, numbers whose suffix is not purely numeric are skipped instead of breaking the
        // result.
        command.CommandText = """
                             SELECT ENTRY_NO FROM WELMEDEX_RETAIL_DEBT_ENTRY WHERE ENTRY_NO STARTING WITH @prefix
                             """;
        command.Parameters.Add("@prefix", FbDbType.VarChar).Value = prefix;
        var maxIndex = 0;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Numbers that are just the prefix, or shorter, are skipped.
            var value = reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim();
            if (value.Length <= prefix.Length)
            {
                continue;
            }

            var suffix = value[prefix.Length..];
            // NumberStyles.None accepts only plain digits, so suffixes with signs, spaces or
            // letters are ignored. A value too large for int also fails to parse and is skipped.
            if (int.TryParse(suffix, NumberStyles.None, CultureInfo.InvariantCulture, out var current))
            {
                maxIndex = Math.Max(maxIndex, current);
            }
        }

        return $"{prefix}{(maxIndex + 1).ToString("D5", CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Validates a source request and returns a new trimmed, length-checked copy. The debt and
    /// party types must agree, and the three amounts must reconcile within a cent. All later code
    /// uses this copy, not the caller's object.
    /// </summary>
    private static RetailDebtSourceRequest NormalizeSource(RetailDebtSourceRequest source)
    {
        var debtType = NormalizeDebtType(source.DebtType);
        var expectedPartyType = debtType == ReceivableType ? CustomerPartyType : SupplierPartyType;
        // The party type is upper-cased, so lower-case input passes as long as it names the
        // expected type.
        var partyType = RequireText(source.PartyType, "Loại đối tác", 12).ToUpperInvariant();
        if (!string.Equals(partyType, expectedPartyType, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Loại đối tác không phù hợp với loại công nợ.");
        }

        // Negative debt or prepaid amounts are clamped to 0 before the total is checked.
        var debtAmount = Math.Max(0, source.DebtAmount);
        var initialPaid = Math.Max(0, source.InitialPaidAmount);
        // A total of zero or below is replaced by debt plus prepaid. Example: total 0, debt 700,
        // prepaid 300 gives a total of 1,000.
        var sourceTotal = source.SourceTotalAmount > 0 ? source.SourceTotalAmount : debtAmount + initialPaid;
        // Example: total 1,000 with prepaid 300 needs a debt between 699.99 and 700.01. A debt of
        // 650 leaves a gap of 50 and throws. Prepaid above the total plus a cent also throws.
        if (initialPaid > sourceTotal + MoneyTolerance || Math.Abs(sourceTotal - initialPaid - debtAmount) > MoneyTolerance)
        {
            throw new InvalidOperationException("Tổng chứng từ, số trả trước và số ghi nợ không khớp nhau.");
        }

        // Only the fields listed here are carried over to the copy used by the insert and update.
        return new RetailDebtSourceRequest
        {
            DebtType = debtType,
            PartyType = partyType,
            PartyId = RequireText(source.PartyId, "Mã đối tác", 36),
            PartyCode = NormalizeOptional(source.PartyCode, 20, "Mã đối tác"),
            PartyName = RequireText(source.PartyName, "Tên đối tác", 200),
            PartyPhone = NormalizeOptional(source.PartyPhone, 30, "Số điện thoại"),
            PartyAddress = NormalizeOptional(source.PartyAddress, 500, "Địa chỉ"),
            SourceType = RequireText(source.SourceType, "Loại chứng từ nguồn", 30).ToUpperInvariant(),
            SourceId = RequireText(source.SourceId, "Mã chứng từ nguồn", 144),
            SourceNo = RequireText(source.SourceNo, "Số chứng từ nguồn", 50),
            DocumentDate = source.DocumentDate,
            DueDate = source.DueDate,
            DebtAmount = debtAmount,
            SourceTotalAmount = sourceTotal,
            InitialPaidAmount = initialPaid,
            InitialPaymentMethod = NormalizeOptional(source.InitialPaymentMethod, 20, "Phương thức trả trước"),
            Note = NormalizeOptional(source.Note, 1000, "Ghi chú"),
            CreatedBy = NormalizeOptional(source.CreatedBy, 144, "Mã nhân viên")
        };
    }

    /// <summary>
    /// Shared by the insert and the update, so the two statements must keep these parameter names.
    /// Optional text that is blank, and a null due date, are sent as NULL.
    /// </summary>
    private static void AddSourceParameters(
        FbCommand command,
        RetailDebtSourceRequest source,
        string id)
    {
        command.Parameters.Add("@id", FbDbType.VarChar).Value = id;
        command.Parameters.Add("@debtType", FbDbType.VarChar).Value = source.DebtType;
        command.Parameters.Add("@partyType", FbDbType.VarChar).Value = source.PartyType;
        command.Parameters.Add("@partyId", FbDbType.VarChar).Value = source.PartyId;
        command.Parameters.Add("@partyCode", FbDbType.VarChar).Value = ToDb(source.PartyCode);
        command.Parameters.Add("@partyName", FbDbType.VarChar).Value = source.PartyName;
        command.Parameters.Add("@partyPhone", FbDbType.VarChar).Value = ToDb(source.PartyPhone);
        command.Parameters.Add("@partyAddress", FbDbType.VarChar).Value = ToDb(source.PartyAddress);
        command.Parameters.Add("@sourceType", FbDbType.VarChar).Value = source.SourceType;
        command.Parameters.Add("@sourceId", FbDbType.VarChar).Value = source.SourceId;
        command.Parameters.Add("@sourceNo", FbDbType.VarChar).Value = source.SourceNo;
        command.Parameters.Add("@documentDate", FbDbType.TimeStamp).Value = source.DocumentDate;
        command.Parameters.Add("@dueDate", FbDbType.TimeStamp).Value = (object?)source.DueDate ?? DBNull.Value;
        command.Parameters.Add("@amount", FbDbType.Decimal).Value = source.DebtAmount;
        command.Parameters.Add("@sourceTotal", FbDbType.Decimal).Value = source.SourceTotalAmount;
        command.Parameters.Add("@initialPaid", FbDbType.Decimal).Value = source.InitialPaidAmount;
        command.Parameters.Add("@initialMethod", FbDbType.VarChar).Value = ToDb(source.InitialPaymentMethod);
        command.Parameters.Add("@note", FbDbType.VarChar).Value = ToDb(source.Note);
    }

    /// <summary>
    /// Trims and upper-cases the value and accepts only the receivable and payable types. An empty
    /// value, or one over 12 characters, throws through RequireText first.
    /// </summary>
    private static string NormalizeDebtType(string? value)
    {
        var normalized = RequireText(value, "Loại công nợ", 12).ToUpperInvariant();
        if (normalized != ReceivableType && normalized != PayableType)
        {
            throw new InvalidOperationException("Loại công nợ không hợp lệ.");
        }

        return normalized;
    }

    /// <summary>
    /// Maps the three supported payment methods to the lower-case codes stored in PAYMENT_METHOD.
    /// Any other enum value throws.
    /// </summary>
    public static string ToPaymentMethodCode(WelmeDex.Core.Enums.PaymentMethod method) => method switch
    {
        WelmeDex.Core.Enums.PaymentMethod.Cash => "cash",
        WelmeDex.Core.Enums.PaymentMethod.Card => "card",
        WelmeDex.Core.Enums.PaymentMethod.Transfer => "transfer",
        _ => throw new InvalidOperationException("Phương thức thanh toán không hợp lệ.")
    };

    /// <summary>
    /// The reverse of ToPaymentMethodCode for display. Surrounding spaces and case are ignored. A
    /// null or unknown code maps to an empty string instead of throwing.
    /// </summary>
    public static string GetPaymentMethodName(string code) => code?.Trim().ToLowerInvariant() switch
    {
        "cash" => "Tiền mặt",
        "card" => "Thẻ",
        "transfer" => "Chuyển khoản",
        _ => string.Empty
    };

    /// <summary>
    /// Trims first, then checks. Null or whitespace throws a required-field message, and a value
    /// longer than maxLength after trimming throws a length message.
    /// </summary>
    private static string RequireText(string? value, string fieldName, int maxLength)
    {
        var normalized = value?.Trim() ?? string.Empty;
        if (normalized.Length == 0)
        {
            throw new InvalidOperationException($"{fieldName} là bắt buộc.");
        }
        if (normalized.Length > maxLength)
        {
            throw new InvalidOperationException($"{fieldName} không được vượt quá {maxLength} ký tự.");
        }

        return normalized;
    }

    /// <summary>
    /// Like RequireText, but null or blank becomes an empty string instead of an error. Note the
    /// argument order: maxLength comes before fieldName, unlike in RequireText.
    /// </summary>
    private static string NormalizeOptional(string? value, int maxLength, string fieldName)
    {
        var normalized = value?.Trim() ?? string.Empty;
        if (normalized.Length > maxLength)
        {
            throw new InvalidOperationException($"{fieldName} không được vượt quá {maxLength} ký tự.");
        }

        return normalized;
    }

    /// <summary>
    /// Blank text becomes DBNull, so optional columns hold NULL and never empty strings.
    /// </summary>
    private static object ToDb(string value) =>
        string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();

    /// <summary>
    /// NULL reads as an empty string. Any other value is converted with the invariant culture and
    /// trimmed.
    /// </summary>
    private static string ReadText(FbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal)
            ? string.Empty
            : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;

    /// <summary>
    /// NULL reads as 0, which is the same value as CanceledStatus.
    /// </summary>
    private static int ReadInt(FbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    /// <summary>
    /// NULL reads as 0, so missing sums or amounts add nothing.
    /// </summary>
    private static decimal ReadDecimal(FbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? decimal.Zero : Convert.ToDecimal(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    /// <summary>
    /// NULL reads as DateTime.MinValue instead of failing, so a missing required date sorts first
    /// in the ledger.
    /// </summary>
    private static DateTime ReadDate(FbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal)
            ? DateTime.MinValue
            : Convert.ToDateTime(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    /// <summary>
    /// Used for the optional due date, the cancel time and the last settlement time, where NULL
    /// must stay distinguishable from a real date.
    /// </summary>
    private static DateTime? ReadNullableDate(FbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal)
            ? null
            : Convert.ToDateTime(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
}
