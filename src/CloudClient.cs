using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace SyneVan;

/// <summary>
/// SyneVan's one way to reach the online copy.
/// Token hashes never appear in a URL.
/// </summary>
internal static class CloudClient
{
  /// <summary>What the service gives back, and nothing more.</summary>
  internal sealed record Reply(
      HttpStatusCode Status, string Body, string ETag, long Rev, long At,
      string Code, string Message)
  {
    /// <summary>
    /// Any 2xx status counts as success, including 204 with an empty Body.
    /// </summary>
    internal bool Ok => (int)Status >= 200 && (int)Status < 300;
    internal bool NotModified => Status == HttpStatusCode.NotModified;
    internal bool NotFound => Status == HttpStatusCode.NotFound;
    /// <summary>The copy moved on since the one this device last saw.</summary>
    internal bool Stale => Status == HttpStatusCode.PreconditionFailed;
  }

  /// <summary>Where the service is. Overridable for a self-hosted copy.</summary>
  internal static string BaseUrl { get; set; } = "https://sync.crewsync.example";

  // One client for the life of the app.
  private static HttpClient? _http;
  /// <summary>
  /// Built on first use. MaxResponseContentBufferSize makes a buffered read of a longer reply throw
  /// instead of growing without bound; the 20-second timeout applies to every call unless a test
  /// swaps the client.
  /// </summary>
  private static HttpClient Http => _http ??= new HttpClient { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = MaxAnswerBytes };
  // Cap what a reply may do to memory.
  private const long MaxAnswerBytes = 4L * 1024 * 1024;

  /// <summary>For tests only. Normal code uses the lazily built client above.</summary>
  internal static void UseHttpClient(HttpClient client) => _http = client;

  // --- What the app asks for -------------------------------------------------

  /// <summary>Offer the boat's id and the hash of its phone's key.</summary>
  internal static Task<Reply> RegisterAsync(string id, string tokenHash, string? token = null, CancellationToken ct = default) =>
      SendAsync(HttpMethod.Put, $"/v1/boats/{id}", token,
          body: JsonSerializer.Serialize(new { tokenHash }), contentType: "application/json", ct: ct);

  /// <summary>Put this boat away online.</summary>
  internal static Task<Reply> DeleteBoatAsync(string id, string token, CancellationToken ct = default) =>
      SendAsync(HttpMethod.Delete, $"/v1/boats/{id}", token, ct: ct);

  /// <summary>The boat's current crew copy.</summary>
  internal static Task<Reply> PutCrewCopyAsync(string id, string token, string sealedText, CancellationToken ct = default) =>
      SendAsync(HttpMethod.Put, $"/v1/boats/{id}/crew-copy", token, body: sealedText, ct: ct);

  /// <summary>The crew copy. Cheap to ask when there's nothing new (If-None-Match).</summary>
  internal static Task<Reply> GetCrewCopyAsync(string id, string? etag = null, CancellationToken ct = default) =>
      SendAsync(HttpMethod.Get, $"/v1/boats/{id}/crew-copy", ifNoneMatch: etag, ct: ct);

  /// <summary>
  /// Publish a slot. The token is optional; If-Match makes a slot's writers
  /// line up one at a time.
  /// </summary>
  internal static Task<Reply> PutSlotAsync(string id, string name, string sealedText,
      string? token = null, long? ifMatch = null, CancellationToken ct = default) =>
      SendAsync(HttpMethod.Put, $"/v1/boats/{id}/slots/{name}", token, body: sealedText,
          ifMatch: ifMatch?.ToString(CultureInfo.InvariantCulture), ct: ct);

  /// <summary>A slot's copy, plainly. The token is optional.</summary>
  internal static Task<Reply> GetSlotAsync(string id, string name,
      string? token = null, string? etag = null, CancellationToken ct = default) =>
      SendAsync(HttpMethod.Get, $"/v1/boats/{id}/slots/{name}", token, ifNoneMatch: etag, ct: ct);

  /// <summary>Put away a slot this boat uploaded.</summary>
  internal static Task<Reply> DeleteSlotAsync(string id, string name, string token, CancellationToken ct = default) =>
      SendAsync(HttpMethod.Delete, $"/v1/boats/{id}/slots/{name}", token, ct: ct);

  /// <summary>Every slot this boat has published (optionally under a name prefix).</summary>
  internal static async Task<(Reply Answer, List<SlotInfo> Slots)> ListSlotsAsync(
      string id, string token, string prefix = "", CancellationToken ct = default)
  {
    // The prefix is escaped so that '&', '=' or '/' in it cannot change the query. An empty prefix
    // adds no query at all.
    var path = $"/v1/boats/{id}/slots" + (prefix.Length > 0 ? "?prefix=" + Uri.EscapeDataString(prefix) : "");
    var answer = await SendAsync(HttpMethod.Get, path, token, ct: ct);
    var slots = new List<SlotInfo>();
    if (answer.Ok)
    {
      try
      {
        using var doc = JsonDocument.Parse(answer.Body);
        if (doc.RootElement.TryGetProperty("slots", out var list) && list.ValueKind == JsonValueKind.Array)
          foreach (var item in list.EnumerateArray())
          {
            // Rows without a string name are skipped. Missing numbers in a row become 0 instead of
            // causing the row to be dropped.
            if (!item.TryGetProperty("name", out var name) || name.ValueKind != JsonValueKind.String) continue;
            slots.Add(new SlotInfo(name.GetString() ?? "", Long(item, "rev"), Long(item, "size"), Long(item, "at")));
          }
      }
      catch (JsonException) { }
    }
    return (answer, slots);
  }

  /// <summary>One row of the boat's list: a slot, its counter, its size, and when it last changed.</summary>
  internal sealed record SlotInfo(string Name, long Rev, long Size, long At);

  /// <summary>
  /// One attempt. The caller's token, when there is one, goes out as <c>Authorization</c>.
  /// </summary>
  internal static async Task<Reply> SendAsync(
      HttpMethod method, string path, string? bearer = null, string? body = null,
      string? ifMatch = null, string? ifNoneMatch = null, string contentType = "text/plain",
      CancellationToken ct = default)
  {
    using var request = new HttpRequestMessage(method, BaseUrl.TrimEnd('/') + path);
    if (bearer is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
    // If-Match is sent as a quoted entity tag built from the revision number, for example rev 42
    // goes out as "42". A write against an older revision then comes back as 412, which
    // Reply.Stale reports.
    if (ifMatch is not null) request.Headers.TryAddWithoutValidation("If-Match", "\"" + ifMatch + "\"");
    // The ETag is passed back exactly as it was received, already quoted, so no quotes are added
    // here.
    if (ifNoneMatch is not null) request.Headers.TryAddWithoutValidation("If-None-Match", ifNoneMatch);
    if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, contentType);

    using var response = await Http.SendAsync(request, ct);
    // The client's buffer limit caps the read, so a misbehaving server cannot exhaust this device's memory.
    var text = (response.StatusCode == HttpStatusCode.NoContent || response.StatusCode == HttpStatusCode.NotModified)
        ? ""
        : await response.Content.ReadAsStringAsync(ct);
    // If the header is absent, this is an empty string rather than null.
    var etag = FirstHeader(response, "ETag");
    var rev = LongHeader(response, "X-Rev");
    var at = LongHeader(response, "X-Updated-At");
    // The update time and the publish time share one field. The publish time is used only when the
    // update header is missing, zero or not a plain number.
    if (at == 0) at = LongHeader(response, "X-Published-At");
    var code = "";
    var message = "";
    // Only a body that starts with '{' is parsed. Plain-text bodies such as sealed slot copies are
    // left alone, and their contents never fill Code or Message.
    if (text.Length > 0 && text[0] == '{')
    {
      try
      {
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        if (root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String) code = e.GetString() ?? "";
        if (root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String) message = m.GetString() ?? "";
        // Headers take priority. The body's rev and at only fill values that the headers left at
        // zero.
        if (rev == 0) rev = Long(root, "rev");
        if (at == 0) at = Long(root, "at");
        if (at == 0) at = Long(root, "publishedAt");
      }
      catch (JsonException) { }
    }
    return new Reply(response.StatusCode, text, etag, rev, at, code, message);
  }

  /// <summary>
  /// What the user sees when something did not happen.
  /// </summary>
  internal static string Explain(Reply r) => r.Status switch
  {
    HttpStatusCode.TooManyRequests => "The online service is busy. Try again in a few minutes.",
    HttpStatusCode.ServiceUnavailable => r.Message.Length > 0
        ? r.Message : "The online service isn't taking this just now. Try again later, or use the WiFi.",
    HttpStatusCode.RequestEntityTooLarge => r.Message.Length > 0
        ? r.Message : "That is bigger than the online service keeps.",
    HttpStatusCode.InsufficientStorage => r.Message.Length > 0
        ? r.Message : "The online service has no room for that.",
    HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
        "The online service didn't accept this phone's key for the boat. If the boat was restored from a backup made before it was first put online, make a fresh invite and try again.",
    _ => r.Message.Length > 0 ? r.Message : $"the online service answered {(int)r.Status}",
  };

  private static string FirstHeader(HttpResponseMessage response, string name) =>
      response.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() ?? "" : "";

  private static long LongHeader(HttpResponseMessage response, string name) =>
      long.TryParse(FirstHeader(response, name), NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : 0;

  private static long Long(JsonElement element, string name) =>
      element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var n) ? n : 0;
}
