using WelmeDex.Core.Formatting;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>A table the sale screen offers as the target of a move, split or merge.</summary>
public sealed record TableTransferTargetOption(string TableExternalId, string TableName, string ZoneName, string? OrderId, decimal Total)
{
    public bool IsOccupied => OrderId is not null;

    public string Display => $"{ZoneName} · {TableName} · " + (IsOccupied ? MoneyFormatter.FormatCurrency(Total) : "trống");
}
