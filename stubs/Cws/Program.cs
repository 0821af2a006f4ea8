// Stand-in for CWS, Ralsavan's local card service: answers its HealthCheck over HTTPS on localhost
// port 9790. Started as `dotnet Cws.dll <keystore> <password>`; the file `terminal` in the current
// folder stands for a connected card terminal.
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

var certificate = X509CertificateLoader.LoadPkcs12FromFile(args[0], args[1]);

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(9790, listen => listen.UseHttps(certificate)));

var app = builder.Build();
app.MapPost("/rest/healthcheck", (JsonElement request) => Results.Json(new
{
    requestId = request.GetProperty("requestId"),
    statusDetails = File.Exists("terminal") ? "healthy" : "noCardReader"
}));

app.Run();
