/*
 * Rejects requests with 403 and an ip_not_allowed JSON body unless the caller's remote address
 * matches one of the configured allow rules. An empty rule list lets every request through. Each
 * rule is either an exact address or a network/prefix pair. The match compares whole prefix bytes
 * first, then masks the leftover bits of the next byte.
 */
using System.Net;
using WelmeDex.Mobile.Api.Options;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace WelmeDex.Mobile.Api.Services;

public sealed class IpAllowlistMiddleware
{
    private readonly RequestDelegate _next;
    private readonly WelmeDexApiOptions _options;

    public IpAllowlistMiddleware(RequestDelegate next, IOptions<WelmeDexApiOptions> options)
    {
        _next = next;
        _options = options.Value;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        if (_options.AllowedIpRanges.Length == 0)
        {
            await _next(context);
            return;
        }

        var remote = context.Connection.RemoteIpAddress;
        // When rules exist, a null remote address can match nothing and is denied.
        if (remote is not null && _options.AllowedIpRanges.Any(range => Matches(remote, range)))
        {
            await _next(context);
            return;
        }

        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        await context.Response.WriteAsJsonAsync(new { ok = false, error = "ip_not_allowed" });
    }

    private static bool Matches(IPAddress address, string rule)
    {
        rule = rule.Trim();
        if (string.IsNullOrWhiteSpace(rule)) return false;
        if (!rule.Contains('/'))
        {
            return IPAddress.TryParse(rule, out var exact) && exact.Equals(address);
        }

        var parts = rule.Split('/', 2);
        if (!IPAddress.TryParse(parts[0], out var network) || !int.TryParse(parts[1], out var prefix))
        {
            return false;
        }

        // IPv4 addresses never match IPv6 rules and vice versa. A prefix above the family's bit
        // count (32 or 128) is treated as no match.
        if (address.AddressFamily != network.AddressFamily) return false;
        var addressBytes = address.GetAddressBytes();
        var networkBytes = network.GetAddressBytes();
        var bits = addressBytes.Length * 8;
        if (prefix < 0 || prefix > bits) return false;

        var fullBytes = prefix / 8;
        var remainderBits = prefix % 8;
        for (var index = 0; index < fullBytes; index++)
        {
            if (addressBytes[index] != networkBytes[index]) return false;
        }

        // A prefix that is a multiple of 8, such as /24, is fully checked by the byte loop. This
        // return also keeps /32 or /128 from indexing past the end of the arrays.
        if (remainderBits == 0) return true;
        // Example with /20: fullBytes is 2 and remainderBits is 4, so the mask is 0xF0 and only
        // the top four bits of the third byte are compared.
        var mask = (byte)(0xFF << (8 - remainderBits));
        return (addressBytes[fullBytes] & mask) == (networkBytes[fullBytes] & mask);
    }
}
