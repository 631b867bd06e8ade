/*
 * Keeps two in-memory maps: refresh tokens to their session, and access tokens to a session that
 * names the refresh token it came from. Issue creates both, Refresh mints a new access token from
 * a live refresh token, Revoke drops a refresh token with its access tokens, and
 * ValidateAccessToken is what AuthMiddleware calls per request. Expired entries are removed when
 * next looked up, and expired access tokens also whenever a new one is issued.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Claims;
using System.Security.Cryptography;
using WelmeDex.Core.Models;

namespace WelmeDex.Mobile.Api.Services;

public sealed record AuthTokens(string AccessToken, string RefreshToken, int ExpiresIn, DateTimeOffset ExpiresAt);

/// <summary>
/// Issues opaque bearer tokens for a signed-in user and keeps them in memory: an access token lives
/// one hour, a refresh token 30 days. A restart of the API signs every phone out.
/// </summary>
public sealed class AuthService
{
    private static readonly TimeSpan AccessLifetime = TimeSpan.FromHours(1);
    private static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30);

    private readonly ConcurrentDictionary<string, Session> _accessTokens = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Session> _refreshTokens = new(StringComparer.Ordinal);

    public AuthTokens Issue(AppUser user)
    {
        var refreshToken = NewToken();
        var principal = new ClaimsPrincipal(new ClaimsIdentity(
        [
            new Claim("uid", user.Id.ToString(CultureInfo.InvariantCulture)),
            new Claim("externalId", user.ExternalId),
            new Claim(ClaimTypes.NameIdentifier, user.ExternalId),
            new Claim(ClaimTypes.Name, user.Username)
        ], "Bearer"));
        // The session expiry is fixed here at 30 days from now; Refresh never extends it, so a
        // phone must sign in again after that however often it refreshes.
        _refreshTokens[refreshToken] = new Session(principal, refreshToken, DateTimeOffset.UtcNow.Add(RefreshLifetime));
        var (accessToken, expiresAt) = IssueAccess(principal, refreshToken);
        // ExpiresIn is the lifetime in whole seconds, 3600, while ExpiresAt is the exact UTC
        // instant set in IssueAccess.
        return new AuthTokens(accessToken, refreshToken, (int)AccessLifetime.TotalSeconds, expiresAt);
    }

    public AuthRefreshResult Refresh(string refreshToken)
    {
        if (!_refreshTokens.TryGetValue(refreshToken, out var session)) return AuthRefreshResult.Invalid;
        // An expired refresh token goes through Revoke, so its access tokens are dropped too and a
        // later call with it misses the lookup above.
        if (session.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            Revoke(refreshToken);
            return AuthRefreshResult.Invalid;
        }

        var (accessToken, expiresAt) = IssueAccess(session.User, refreshToken);
        return AuthRefreshResult.Valid(accessToken, (int)AccessLifetime.TotalSeconds, expiresAt);
    }

    /// <summary>Ends the session: the refresh token and every access token issued from it stop working.</summary>
    public void Revoke(string refreshToken)
    {
        if (!_refreshTokens.TryRemove(refreshToken, out _)) return;
        // Enumerating a ConcurrentDictionary while removing from it is allowed; every access token
        // linked to this refresh token goes, whatever its own expiry.
        foreach (var item in _accessTokens.Where(item => item.Value.RefreshToken == refreshToken))
        {
            _accessTokens.TryRemove(item.Key, out _);
        }
    }

    public ClaimsPrincipal? ValidateAccessToken(string accessToken)
    {
        if (!_accessTokens.TryGetValue(accessToken, out var session)) return null;
        if (session.ExpiresAt > DateTimeOffset.UtcNow) return session.User;
        _accessTokens.TryRemove(accessToken, out _);
        return null;
    }

    private (string Token, DateTimeOffset ExpiresAt) IssueAccess(ClaimsPrincipal user, string refreshToken)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var expired in _accessTokens.Where(item => item.Value.ExpiresAt <= now))
        {
            _accessTokens.TryRemove(expired.Key, out _);
        }

        var token = NewToken();
        var expiresAt = now.Add(AccessLifetime);
        _accessTokens[token] = new Session(user, refreshToken, expiresAt);
        return (token, expiresAt);
    }

    /// <summary>
    /// 32 random bytes encode to 44 base64 characters ending in one '=' pad, so each token is 43
    /// base64url characters.
    /// </summary>
    private static string NewToken() => Base64UrlEncode(RandomNumberGenerator.GetBytes(32));

    private static string Base64UrlEncode(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private sealed record Session(ClaimsPrincipal User, string RefreshToken, DateTimeOffset ExpiresAt);
}
