/*
 * Sends licence data to the server through LicenseServerClient and turns the replies into result
 * objects. An Ok reply fills the result from named properties of the JSON body. Any other reply
 * leaves those properties empty and carries the reply's message as Error. Activation reports are
 * returned as the raw reply.
 */
using System.Text.Json;
using WelmeDex.Licensing;
using WelmeDex.Licensing.Models;

namespace WelmeDex.Desktop.Services;

/// <summary>
/// Talks to the vendor's licence server (its address is the WELMEDEX_LICENSE_SERVER_URL setting):
/// reports activations for LicenseManager and sends and checks licence requests. A refusal or an
/// unreachable server comes back as a result with its message, never as an exception.
/// </summary>
public sealed class LicenseActivationService : ILicenseActivationReporter
{
    /// <summary>
    /// Web defaults use camelCase names and match properties without regard to case when Read
    /// deserializes body parts.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly LicenseServerClient _client;

    public LicenseActivationService() : this(new LicenseServerClient())
    {
    }

    public LicenseActivationService(LicenseServerClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Only the licence id, hardware id and edition are sent, to the activations path.
    /// </summary>
    public Task<LicenseServerReply> ReportActivationAsync(LicenseInfo license, string hardwareId, CancellationToken cancellationToken = default) =>
        _client.SendAsync("activations", new { license.LicenseId, hardwareId, license.Edition }, cancellationToken);

    public async Task<LicenseRequestSubmitResult> SubmitLicenseRequestAsync(LicenseRequestSubmitPayload payload)
    {
        var reply = await _client.SendAsync("license-requests", payload).ConfigureAwait(false);
        // IsTransportSuccess is set only on an Ok reply; a missing requestSecret becomes an empty
        // string.
        return reply.Ok
            ? new LicenseRequestSubmitResult
            {
                IsTransportSuccess = true,
                Request = Read<LicenseRequestInfo>(reply, "request"),
                RequestSecret = Read<string>(reply, "requestSecret") ?? string.Empty,
            }
            : new LicenseRequestSubmitResult { Error = reply.Message };
    }

    public async Task<LicenseRequestStatusResult> GetLicenseRequestStatusAsync(string requestId, string requestSecret)
    {
        var reply = await _client.SendAsync("license-requests/status", new { requestId, requestSecret }).ConfigureAwait(false);
        return reply.Ok
            ? new LicenseRequestStatusResult
            {
                IsTransportSuccess = true,
                Request = Read<LicenseRequestInfo>(reply, "request"),
                License = Read<IssuedLicense>(reply, "license"),
            }
            : new LicenseRequestStatusResult { Error = reply.Message };
    }

    /// <summary>
    /// A missing property and a JSON null both give default, which is null for these reference
    /// types, instead of throwing.
    /// </summary>
    private static T? Read<T>(LicenseServerReply reply, string name) =>
        reply.Body.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null
            ? value.Deserialize<T>(Json)
            : default;
}
