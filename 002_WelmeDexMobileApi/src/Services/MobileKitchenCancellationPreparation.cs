using Microsoft.AspNetCore.Http;
using WelmeDex.Core.Models;

namespace WelmeDex.Mobile.Api.Services;

/// <summary>
/// The outcome of printing a kitchen cancel ticket before a line or order is cancelled: the records
/// to log once the change is made, or the response that stops the change.
/// </summary>
public sealed class MobileKitchenCancellationPreparation
{
    private MobileKitchenCancellationPreparation(bool ok, IResult errorResult, IReadOnlyList<KitchenPrintRecord> records)
    {
        Ok = ok;
        ErrorResult = errorResult;
        Records = records;
    }

    public bool Ok { get; }

    public IResult ErrorResult { get; }

    public IReadOnlyList<KitchenPrintRecord> Records { get; }

    public static MobileKitchenCancellationPreparation Success(IReadOnlyList<KitchenPrintRecord> records) =>
        new(true, Results.Empty, records);

    public static MobileKitchenCancellationPreparation Fail(IResult errorResult) =>
        new(false, errorResult, Array.Empty<KitchenPrintRecord>());
}
