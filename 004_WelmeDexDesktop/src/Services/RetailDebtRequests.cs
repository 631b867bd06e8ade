/*
 * Plain data carriers for customer and supplier debts: a debt entry record, a settlement request
 * that pays a party's open documents through its allocation list, and a source request describing
 * the debt that a sale or purchase on credit leaves. They hold no logic or validation of their
 * own. Strings default to empty rather than null, and the dates other than the settlement's
 * EntryDate default to DateTime's zero value.
 */
using WelmeDex.Core.Enums;

namespace WelmeDex.Desktop.Services;

/// <summary>Status of a debt entry; posted is the active status the debt service writes.</summary>
public static class RetailDebtStatus
{
    /// <summary>
    /// A plain int constant, so it can be set on or compared with RetailDebtEntryRecord.Status
    /// without a cast.
    /// </summary>
    public const int Posted = 30;
}

/// <summary>A receipt (receivable) or payment (payable) entry.</summary>
public sealed class RetailDebtEntryRecord
{
    public string Id { get; set; } = string.Empty;
    public string EntryNo { get; set; } = string.Empty;
    public string DebtType { get; set; } = string.Empty;
    public string PartyType { get; set; } = string.Empty;
    public string PartyId { get; set; } = string.Empty;
    public string PartyCode { get; set; } = string.Empty;
    public string PartyName { get; set; } = string.Empty;
    public string EntryType { get; set; } = string.Empty;
    public DateTime EntryDate { get; set; }
    /// <summary>
    /// The payment method is kept as text on the record, while RetailDebtSettlementRequest takes
    /// the PaymentMethod enum.
    /// </summary>
    public string PaymentMethod { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    /// <summary>
    /// Kept apart from Amount; nothing in this class ties the two together or keeps one within the
    /// other.
    /// </summary>
    public decimal AllocatedAmount { get; set; }
    public string Note { get; set; } = string.Empty;
    public string CreatedBy { get; set; } = string.Empty;
    public string CreatedByName { get; set; } = string.Empty;
    public int Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// Nullable, unlike CreatedAt and UpdatedAt, which stay at DateTime.MinValue until they are
    /// set.
    /// </summary>
    public DateTime? CanceledAt { get; set; }
    public string CanceledBy { get; set; } = string.Empty;
    public string CancelReason { get; set; } = string.Empty;
}

/// <summary>A payment against a party's open debt documents, allocated line by line.</summary>
public sealed class RetailDebtSettlementRequest
{
    public string DebtType { get; set; } = string.Empty;
    public string PartyId { get; set; } = string.Empty;
    public string PartyCode { get; set; } = string.Empty;
    public string PartyName { get; set; } = string.Empty;
    /// <summary>
    /// DateTime.Today is read when the request object is built, so a request created before
    /// midnight keeps the earlier day.
    /// </summary>
    public DateTime EntryDate { get; set; } = DateTime.Today;
    public PaymentMethod PaymentMethod { get; set; } = PaymentMethod.Cash;
    public string Note { get; set; } = string.Empty;
    public string CreatedBy { get; set; } = string.Empty;
    public string CreatedByName { get; set; } = string.Empty;
    /// <summary>
    /// The list is get-only and created with the request, so callers fill it with Add rather than
    /// by assigning a new list.
    /// </summary>
    public List<RetailDebtAllocationRequest> Allocations { get; } = [];
}

/// <summary>The debt a sale on credit or a purchase on credit leaves.</summary>
public sealed class RetailDebtSourceRequest
{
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
    public decimal SourceTotalAmount { get; set; }
    public DateTime DocumentDate { get; set; }
    /// <summary>
    /// The only nullable date on the source request; DocumentDate has no such marker.
    /// </summary>
    public DateTime? DueDate { get; set; }
    public decimal DebtAmount { get; set; }
    /// <summary>
    /// DebtAmount, SourceTotalAmount and InitialPaidAmount are three separate inputs; this class
    /// does not compute any one of them from the others.
    /// </summary>
    public decimal InitialPaidAmount { get; set; }
    public string InitialPaymentMethod { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public string CreatedBy { get; set; } = string.Empty;
}
