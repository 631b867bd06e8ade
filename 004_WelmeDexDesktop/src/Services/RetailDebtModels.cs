/*
 * Data models for retail debts: single debt documents, per-party summaries and ledger rows, plus
 * an allocation request pairing a debt document id with an amount. The classes hold plain settable
 * values and derive balances, overdue state, status labels and formatted strings from them on each
 * read. Amounts at or below 0.01 are treated as zero throughout. Money strings come from
 * MoneyFormatter.FormatCurrency, and dates use the dd/MM/yyyy pattern.
 */
using WelmeDex.Core.Formatting;

namespace WelmeDex.Desktop.Services;

public sealed record RetailDebtAllocationRequest(
    string DebtDocumentId,
    decimal Amount);

public sealed class RetailDebtDocumentRecord
{
    public string Id { get; set; } = string.Empty;
    public string DebtType { get; set; } = string.Empty;
    public string PartyType { get; set; } = string.Empty;
    public string PartyId { get; set; } = string.Empty;
    public string PartyCode { get; set; } = string.Empty;
    public string PartyName { get; set; } = string.Empty;
    public string PartyPhone { get; set; } = string.Empty;
    public string PartyAddress { get; set; } = string.Empty;
    public string SourceType { get; set; } = string.Empty;
    public string SourceId { get; set; } = string.Empty;
    public string SourceNo { get; set; } = string.Empty;
    public DateTime DocumentDate { get; set; }
    public DateTime? DueDate { get; set; }
    public decimal DocumentAmount { get; set; }
    public decimal SourceTotalAmount { get; set; }
    public decimal InitialPaidAmount { get; set; }
    public decimal SettledAmount { get; set; }
    public string InitialPaymentMethod { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public int Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? LastSettlementAt { get; set; }
    public DateTime? CanceledAt { get; set; }
    public string CanceledBy { get; set; } = string.Empty;
    public string CancelReason { get; set; } = string.Empty;

    /// <summary>
    /// Clamped at zero, so over-settlement never shows a negative balance: DocumentAmount 500 with
    /// SettledAmount 600 gives 0, not -100.
    /// </summary>
    public decimal OutstandingAmount =>
        Math.Max(0m, DocumentAmount - SettledAmount);

    /// <summary>
    /// A source total of 0.01 or less counts as unset and is rebuilt from the document amount plus
    /// the initial payment: 700 + 300 gives 1000.
    /// </summary>
    public decimal EffectiveSourceTotalAmount =>
        SourceTotalAmount > 0.01m
            ? SourceTotalAmount
            : DocumentAmount + InitialPaidAmount;

    public decimal TotalPaidAmount =>
        InitialPaidAmount + SettledAmount;

    /// <summary>
    /// Only posted documents with more than 0.01 outstanding and a due date can be overdue. Dates
    /// are compared by day, so a document due today is not yet overdue.
    /// </summary>
    public bool IsOverdue =>
        Status == RetailDebtStatus.Posted &&
        OutstandingAmount > 0.01m &&
        DueDate is { } dueDate &&
        dueDate.Date < DateTime.Today;

    /// <summary>
    /// Falls back to UpdatedAt when no settlement has been recorded.
    /// </summary>
    public DateTime LastActivityAt =>
        LastSettlementAt ?? UpdatedAt;

    public string DocumentAmountDisplay =>
        MoneyFormatter.FormatCurrency(DocumentAmount);

    public string SourceTotalAmountDisplay =>
        MoneyFormatter.FormatCurrency(EffectiveSourceTotalAmount);

    public string InitialPaidAmountDisplay =>
        MoneyFormatter.FormatCurrency(InitialPaidAmount);

    public string SettledAmountDisplay =>
        MoneyFormatter.FormatCurrency(SettledAmount);

    public string TotalPaidAmountDisplay =>
        MoneyFormatter.FormatCurrency(TotalPaidAmount);

    public string OutstandingAmountDisplay =>
        MoneyFormatter.FormatCurrency(OutstandingAmount);

    public string DocumentDateDisplay =>
        DocumentDate.ToString("dd/MM/yyyy");

    public string DueDateDisplay =>
        DueDate?.ToString("dd/MM/yyyy") ?? "-";

    /// <summary>
    /// Arm order matters: a posted document with 0.01 or less outstanding reads as paid ("Đã thanh
    /// toán") even when past due, and the overdue label wins over partially paid. Any status other
    /// than Posted gets the canceled label ("Đã hủy").
    /// </summary>
    public string StatusName =>
        Status switch
        {
            RetailDebtStatus.Posted when OutstandingAmount <= 0.01m => "Đã thanh toán",
            RetailDebtStatus.Posted when IsOverdue => "Quá hạn",
            RetailDebtStatus.Posted when TotalPaidAmount > 0.01m => "Thanh toán một phần",
            RetailDebtStatus.Posted => "Chưa thanh toán",
            _ => "Đã hủy"
        };
}

/// <summary>
/// Totals here are stored values set by whoever builds the summary. OutstandingAmount is not
/// derived or clamped, and SourceTotalAmountDisplay formats SourceTotalAmount without the fallback
/// used for single documents.
/// </summary>
public sealed class RetailDebtPartySummary
{
    public string DebtType { get; set; } = string.Empty;
    public string PartyType { get; set; } = string.Empty;
    public string PartyId { get; set; } = string.Empty;
    public string PartyCode { get; set; } = string.Empty;
    public string PartyName { get; set; } = string.Empty;
    public string PartyPhone { get; set; } = string.Empty;
    public string PartyAddress { get; set; } = string.Empty;
    public decimal SourceTotalAmount { get; set; }
    public decimal InitialPaidAmount { get; set; }
    public decimal OriginalAmount { get; set; }
    public decimal SettledAmount { get; set; }
    public decimal OutstandingAmount { get; set; }
    public decimal OverdueAmount { get; set; }
    public DateTime LastTransactionAt { get; set; }

    public decimal TotalPaidAmount =>
        InitialPaidAmount + SettledAmount;

    public string SourceTotalAmountDisplay =>
        MoneyFormatter.FormatCurrency(SourceTotalAmount);

    public string InitialPaidAmountDisplay =>
        MoneyFormatter.FormatCurrency(InitialPaidAmount);

    public string OriginalAmountDisplay =>
        MoneyFormatter.FormatCurrency(OriginalAmount);

    public string SettledAmountDisplay =>
        MoneyFormatter.FormatCurrency(SettledAmount);

    public string TotalPaidAmountDisplay =>
        MoneyFormatter.FormatCurrency(TotalPaidAmount);

    public string OutstandingAmountDisplay =>
        MoneyFormatter.FormatCurrency(OutstandingAmount);

    public string OverdueAmountDisplay =>
        MoneyFormatter.FormatCurrency(OverdueAmount);

    /// <summary>
    /// Shows only the name when the code is blank or whitespace, otherwise "code - name".
    /// </summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(PartyCode)
            ? PartyName
            : $"{PartyCode} - {PartyName}";
}

/// <summary>
/// Each row carries either a debt increase or a payment next to the balance after that transaction.
/// RunningBalance is stored as given and never recomputed here.
/// </summary>
public sealed class RetailDebtLedgerRow
{
    public DateTime TransactionDate { get; set; }
    public string ReferenceNo { get; set; } = string.Empty;
    public string TransactionType { get; set; } = string.Empty;
    public string StatusName { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public decimal DebtIncrease { get; set; }
    public decimal PaymentAmount { get; set; }
    public decimal RunningBalance { get; set; }

    public string TransactionDateDisplay =>
        TransactionDate.ToString("dd/MM/yyyy HH:mm");

    /// <summary>
    /// Values of 0.01 or less display as empty, so a row shows only the column it uses.
    /// RunningBalanceDisplay has no such check and formats zero balances too.
    /// </summary>
    public string DebtIncreaseDisplay =>
        DebtIncrease > 0.01m
            ? MoneyFormatter.FormatCurrency(DebtIncrease)
            : string.Empty;

    public string PaymentAmountDisplay =>
        PaymentAmount > 0.01m
            ? MoneyFormatter.FormatCurrency(PaymentAmount)
            : string.Empty;

    public string RunningBalanceDisplay =>
        MoneyFormatter.FormatCurrency(RunningBalance);
}
