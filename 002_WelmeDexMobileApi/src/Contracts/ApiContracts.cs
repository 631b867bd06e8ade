/*
 * Immutable request bodies that mobile API callers send for sign-in, token refresh and logout,
 * license activation and claiming, and table and order edits; these records carry no validation of
 * their own.
 */
namespace WelmeDex.Mobile.Api.Contracts;

public sealed record LoginRequest(string Username, string Password);

public sealed record RefreshTokenRequest(string RefreshToken);

public sealed record LogoutRequest(string RefreshToken);

public sealed record ActivateLicenseRequest(string LicenseKey, string HardwareId);

public sealed record ClaimLicenseRequest(string HardwareId);

public sealed record OpenTableApiRequest(
    string TableId,
    string TableExternalId,
    string Note);

public sealed record UpdateOrderNoteApiRequest(string Note);

public sealed record AddOrderLineApiRequest(
    string ProductId,
    string ProductName,
    decimal Quantity,
    decimal UnitPrice,
    string Note);

/// <summary>
/// Quantity and PrintCancelToKitchen are nullable, so a request can leave them unset, unlike the
/// fields in AddOrderLineApiRequest.
/// </summary>
public sealed record UpdateOrderLineApiRequest(
    decimal? Quantity,
    string Note,
    bool? PrintCancelToKitchen,
    string CancelNote);
