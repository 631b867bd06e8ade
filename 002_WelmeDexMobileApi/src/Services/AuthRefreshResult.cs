/*
 * Holds the outcome of a token refresh: either a success with an access token and its expiry, or
 * one shared failure value.
 */
namespace WelmeDex.Mobile.Api.Services;

public sealed record AuthRefreshResult(
    bool IsValid,
    string AccessToken,
    int ExpiresIn,
    DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// The failure value pairs IsValid false with an empty token, zero lifetime and
    /// DateTimeOffset.MinValue.
    /// </summary>
    public static AuthRefreshResult Invalid { get; } = new(false, string.Empty, 0, DateTimeOffset.MinValue);

    public static AuthRefreshResult Valid(string accessToken, int expiresIn, DateTimeOffset expiresAt) =>
        new(true, accessToken, expiresIn, expiresAt);
}
