// Stand-in for the outside servers FenteBex talks to but which can't be had here: Baselinker's connector.php,
// Sellasist's REST API, Apilo's REST API, the e-receipt server (printer upload, WebSocket push, usage counter),
// the e-receipt link server with its storage, and the version server. One program on loopback, state in memory,
// seeded from a JSON file; every part serves the paths the program's clients call.
//
//   dotnet run --project stubs/Servers -- --http 5600 --https 5601 --cert /tmp/fentebex-stubs.pem
//
// HTTPS uses a certificate made at start for 127.0.0.1/localhost; it is written as PEM to --cert so the program
// can trust it (SSL_CERT_FILE on Linux). Apilo account addresses and link permits must be https.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using FenteBex.Stubs.Servers;

int httpPort = 5600, httpsPort = 5601;
string seedPath = Path.Combine(AppContext.BaseDirectory, "seed.json");
string certPath = Path.Combine(Path.GetTempPath(), "fentebex-stubs.pem");
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--http": httpPort = int.Parse(args[i + 1]); break;
        case "--https": httpsPort = int.Parse(args[i + 1]); break;
        case "--seed": seedPath = args[i + 1]; break;
        case "--cert": certPath = args[i + 1]; break;
        default: throw new ArgumentException($"Nieznany argument {args[i]} (są: --http, --https, --seed, --cert).");
    }
}

var seed = JsonNode.Parse(File.ReadAllText(seedPath)) as JsonObject
    ?? throw new InvalidDataException($"{seedPath}: oczekiwano obiektu JSON.");
var certificate = Certificates.Create(certPath);

var builder = WebApplication.CreateBuilder();
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, httpPort);
    k.Listen(IPAddress.Loopback, httpsPort, l => l.UseHttps(certificate));
});
var app = builder.Build();
app.UseWebSockets();
app.Use(async (ctx, next) =>
{
    await next();
    app.Logger.LogInformation("{Method} {Path}{Query} -> {Status}", ctx.Request.Method, ctx.Request.Path, ctx.Request.QueryString, ctx.Response.StatusCode);
});

var httpsBase = $"https://127.0.0.1:{httpsPort}";
new Baselinker(seed["baselinker"]).Map(app);
new Sellasist(seed["sellasist"]).Map(app);
new Apilo(seed["apilo"]).Map(app);
new EReceiptServer().Map(app);
new LinkServer(seed["link"], httpsBase + LinkServer.StoragePath).Map(app);
new VersionServer(seed["versions"]).Map(app);

app.Logger.LogInformation("Zastępcze serwery: http://127.0.0.1:{Http}, {Https} (certyfikat: {Cert}), dane: {Seed}", httpPort, httpsBase, certPath, seedPath);
app.Run();

namespace FenteBex.Stubs.Servers
{
    /// <summary>Lenient readers for JSON values that the clients send as numbers or as text.</summary>
    static class J
    {
        public static string S(JsonNode? n) => n is JsonValue v
            ? v.TryGetValue(out string? s) ? s : v.ToJsonString()
            : "";

        public static long L(JsonNode? n) => long.TryParse(S(n), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var l) ? l
            : decimal.TryParse(S(n), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d) ? (long)d : 0;

        public static decimal D(JsonNode? n) => decimal.TryParse(S(n).Replace(',', '.'), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0m;

        public static bool B(JsonNode? n) => S(n).ToLowerInvariant() is "true" or "1";

        /// <summary>Deep copies of the objects of a seed array, so the seed nodes can be re-parented.</summary>
        public static List<JsonObject> Objects(JsonNode? n) =>
            (n as JsonArray ?? []).OfType<JsonObject>().Select(o => (JsonObject)o.DeepClone()).ToList();

        public static JsonArray Array(IEnumerable<JsonNode> items) => new(items.Select(x => x.DeepClone()).ToArray());

        static readonly System.Text.Json.JsonSerializerOptions Output = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static IResult Reply(JsonNode node, int status = 200) =>
            Results.Text(node.ToJsonString(Output), "application/json", Encoding.UTF8, status);

        public static async Task<JsonNode?> BodyAsync(HttpRequest request)
        {
            using var reader = new StreamReader(request.Body, Encoding.UTF8);
            var text = await reader.ReadToEndAsync();
            try { return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); }
            catch (System.Text.Json.JsonException) { return null; }
        }

        public static string Now(DateTimeOffset t) => t.ToString("yyyy-MM-dd'T'HH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);
    }

    static class Certificates
    {
        /// <summary>Self-signed certificate for 127.0.0.1 and localhost; its PEM goes to <paramref name="pemPath"/>.</summary>
        public static X509Certificate2 Create(string pemPath)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=FenteBex stand-in servers", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            File.WriteAllText(pemPath, made.ExportCertificatePem() + "\n");
            return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        }
    }
}
