/*
 * Blocks requests with 403 and a license_invalid body whenever the injected license service
 * reports the business as not allowed. The body carries the license status and message. Listed
 * path prefixes bypass the check.
 */
using WelmeDex.Licensing;
using WelmeDex.Mobile.Api.Services;
using Microsoft.AspNetCore.Http;

namespace WelmeDex.Mobile.Api.Services;

public sealed class LicenseMiddleware
{
    /// <summary>
    /// Matched by whole path segment and ignoring case, so /auth/login is exempt but /authx is not.
    /// </summary>
    private static readonly string[] ExemptPrefixes = ["/health", "/server/info", "/auth", "/license", "/cloud-sync"];
    private readonly RequestDelegate _next;

    public LicenseMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context, MobileLicenseService licenseService)
    {
        var path = context.Request.Path;
        if (ExemptPrefixes.Any(prefix => path.StartsWithSegments(prefix, StringComparison.OrdinalIgnoreCase)))
        {
            await _next(context);
            return;
        }

        // Checked on every non-exempt request with the request's abort token, so a dropped client
        // cancels the check.
        var (allowed, state) = await licenseService.IsBusinessAllowedAsync(context.RequestAborted);
        if (!allowed)
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            await context.Response.WriteAsJsonAsync(new
            {
                ok = false,
                error = "license_invalid",
                license = state.Status,
                message = state.Message
            });
            return;
        }

        await _next(context);
    }
}
