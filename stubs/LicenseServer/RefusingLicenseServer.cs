// Stand-in for the vendor's licence server (revocation list, activations, licence requests, the
// Mobile API's online check), which is not named in the code and can't be had. It listens on
// 127.0.0.1 only and refuses every call with the JSON LicenseServerClient reads; it never answers
// a revocation list, an approval or a licence key.
namespace WelmeDex.Stubs.LicenseServer;

public static class RefusingLicenseServer
{
    public static WebApplication Create(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.Run(context => Results.Json(
                new { ok = false, error = "license_server_refused", message = "Máy chủ bản quyền từ chối yêu cầu." },
                statusCode: StatusCodes.Status403Forbidden)
            .ExecuteAsync(context));
        return app;
    }
}
