/*
 * Runs before the endpoints on each request: open paths pass straight through, any other request
 * has its Bearer value trimmed and checked by AuthService, and a missing, unknown or expired token
 * ends it with a JSON 401 without calling the next middleware.
 */
using Microsoft.AspNetCore.Http;

namespace WelmeDex.Mobile.Api.Services;

/// <summary>
/// Requires "Authorization: Bearer {accessToken}" from AuthService and puts its user on the request;
/// health, server info and the sign-in endpoints stay open.
/// </summary>
public sealed class AuthMiddleware
{
    private static readonly string[] OpenPaths = ["/health", "/server/info", "/auth/login", "/auth/refresh", "/auth/logout"];
    private readonly RequestDelegate _next;

    public AuthMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context, AuthService auth)
    {
        // StartsWithSegments matches whole segments ignoring case, so /health/db is open but
        // /healthcheck is not.
        if (OpenPaths.Any(path => context.Request.Path.StartsWithSegments(path, StringComparison.OrdinalIgnoreCase)))
        {
            await _next(context);
            return;
        }

        var header = context.Request.Headers.Authorization.ToString();
        var user = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? auth.ValidateAccessToken(header["Bearer ".Length..].Trim())
            : null;
        if (user == null)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsJsonAsync(new { ok = false, error = "unauthorized" });
            return;
        }

        context.User = user;
        await _next(context);
    }
}
