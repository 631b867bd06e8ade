using WelmeDex.Core.Models;

namespace WelmeDex.Application.Printing;

/// <summary>A print of an order: Quantity is the number of cup labels, Force skips the duplicate check.</summary>
public sealed record PrintOrderRequest(string OrderId, PrintContext Context, int Quantity = 1, bool Force = false);

/// <summary>Deduplicated is true when the same print was sent moments ago and this one was skipped.</summary>
public sealed record PrintJobResult(
    string OrderId,
    PrintJobType JobType,
    string PrinterName,
    bool Printed,
    bool Deduplicated,
    DateTimeOffset CompletedAt);
