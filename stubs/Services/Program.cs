// stubs/Services: stands in for every web service SyneVan calls, on one loopback address.
//   dotnet run --project stubs/Services -- --port 5080 [--data DIR] [--clubs FILE]
// Each client keeps its own path under http://127.0.0.1:PORT (no two collide):
//   AccountClient.BaseUrl      /v1/accounts..., /v1/account...   Accounts.cs
//   CloudClient.BaseUrl        /v1/boats/...                      Boats.cs
//   ClubClient.BaseUrl         /v1/clubs...                       Clubs.cs + clubs.json
//   WeatherService.Endpoint    /v1/forecast                       Sources.cs (Open-Meteo)
//   PlaceGeocoder.Endpoint     /v1/search                         Sources.cs (Open-Meteo geocoding)
//   NoaaTideService.Endpoint   /api/prod/datagetter               Sources.cs (NOAA CO-OPS)
//   WorldTidesService.Endpoint /api/v3                            Sources.cs (WorldTides v3)
// With --data DIR, accounts, boats, clubs.json and the mail outbox live in DIR and outlast a
// restart; without it everything is kept in memory.
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using SyneVan.Services;

int port = 5080;
string? data = null, clubs = null;
for (int i = 0; i < args.Length; i += 2)
{
    string? value = i + 1 < args.Length ? args[i + 1] : null;
    switch (value is null ? "" : args[i])
    {
        case "--port": port = int.Parse(value!); break;
        case "--data": data = Path.GetFullPath(value!); break;
        case "--clubs": clubs = Path.GetFullPath(value!); break;
        default: Console.Error.WriteLine("options: --port N (5080) --data DIR --clubs FILE"); return 2;
    }
}
if (data is not null) Directory.CreateDirectory(data);

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
new Accounts(data).Map(app);
new Boats(data).Map(app);
new Clubs(clubs ?? Clubs.FileIn(data)).Map(app);
Sources.Map(app);
app.MapFallback((HttpContext c) => Reply.Error(404, "not_found", "The stand-in services have nothing at " + c.Request.Path + ".").WriteAsync(c));
app.Start();
Console.WriteLine($"SyneVan stand-in services on http://127.0.0.1:{port} (state: {data ?? "in memory"})");
app.WaitForShutdown();
return 0;

namespace SyneVan.Services
{
    /// <summary>One answer: a status, a JSON or text body, and the online copy's revision headers.</summary>
    sealed record Reply(int Status, object? Json = null, string? Text = null, string Type = "text/plain; charset=utf-8",
        long Rev = 0, long At = 0)
    {
        internal static Reply Error(int status, string code, string message) => new(status, new { error = code, message });
        internal static Reply Html(int status, string title, string body) => new(status, Text:
            $"<!doctype html><meta charset=utf-8><title>{title}</title><h1>{title}</h1>{body}", Type: "text/html; charset=utf-8");

        internal async Task WriteAsync(HttpContext c)
        {
            c.Response.StatusCode = Status;
            if (Rev != 0) { c.Response.Headers.ETag = Web.Tag(Rev); c.Response.Headers["X-Rev"] = Rev.ToString(); }
            if (At != 0) c.Response.Headers["X-Updated-At"] = At.ToString();
            if (Status is 204 or 304) return;
            c.Response.ContentType = Json is null ? Type : "application/json; charset=utf-8";
            await c.Response.WriteAsync(Json is null ? Text ?? "" : JsonSerializer.Serialize(Json, Web.Options));
        }
    }

    static class Web
    {
        internal static readonly JsonSerializerOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        internal static async Task<string> ReadTextAsync(HttpContext c)
        {
            using var reader = new StreamReader(c.Request.Body, Encoding.UTF8);
            return await reader.ReadToEndAsync();
        }

        /// <summary>The body as a JSON object, or null.</summary>
        internal static JsonDocument? Parse(string text)
        {
            if (text.Length == 0 || text.TrimStart()[0] != '{') return null;
            try { return JsonDocument.Parse(text); } catch (JsonException) { return null; }
        }

        internal static string Str(JsonDocument? doc, string name) =>
            doc is not null && doc.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        internal static string? Bearer(HttpContext c)
        {
            string h = c.Request.Headers.Authorization.ToString();
            return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && h.Length > 7 ? h[7..].Trim() : null;
        }

        internal static string Sha256Hex(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

        internal static bool IsHex(string s, int length) => s.Length == length && s.All(Uri.IsHexDigit);

        internal static string Tag(long rev) => "\"" + rev + "\"";

        internal static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        internal static T? Load<T>(string? path) =>
            path is not null && File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : default;

        /// <summary>Writes through a temporary file, so a crash never leaves half a file.</summary>
        internal static void Save<T>(string? path, T value)
        {
            if (path is null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, Options));
            File.Move(path + ".tmp", path, true);
        }
    }
}
