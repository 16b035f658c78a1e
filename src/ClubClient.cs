using System.Net;
using System.Text.Json;

namespace SyneVan;

/// <summary>
/// The one way SyneVan asks the yacht clubs' service for a club's entry list and its races.
///
/// Everything that meets the service lives here, once. The setup screens call it; what comes back is parsed
/// by <see cref="ClubRaces"/>. The service is read-only and needs no account, and this does nothing with the
/// answers beyond handing them back.
///
/// What actually leaves this file: a club code, a race id, and the words in a club search. Nothing about the
/// boat and nothing about the store.
/// </summary>
internal static class ClubClient
{
    /// <summary>
    /// The cap on what the service may send back. A club's entry list is a few kilobytes and a search a few
    /// more, so 2 megabytes is far more than either sends.
    /// </summary>
    const long MaxAnswerBytes = 2 * 1024 * 1024;

    /// <summary>
    /// The address the requests go to, with no slash on the end.
    /// </summary>
    internal static string BaseUrl { get; set; }
        = "https://clubs-service.example";

    /// <summary>
    /// A service answer as it came back; Code and Message stay empty unless the body was a JSON
    /// object carrying string "error" and "message" fields.
    /// </summary>
    internal sealed record Reply(HttpStatusCode Status, string Body, string Code, string Message)
    {
        /// <summary>
        /// Any 2xx status counts as success, not just 200.
        /// </summary>
        internal bool Ok => (int)Status >= 200 && (int)Status < 300;

        internal bool NotFound => Status == HttpStatusCode.NotFound;
    }

    /// <summary>
    /// Built lazily on first use, so a client swapped in by a test before the first request is the
    /// one every call goes out on.
    /// </summary>
    static HttpClient? _http;
    static HttpClient Http => _http ??= new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(20),
        // Bounding the content buffer makes HttpClient itself refuse an oversized answer instead of
        // reading it whole - the only limit that holds however the server delivers its body.
        MaxResponseContentBufferSize = MaxAnswerBytes,
    };

    /// <summary>
    /// Test seam: lets a test substitute the HttpClient a request goes out on. No production behaviour -
    /// the real client is used unless a test swaps one in.
    /// </summary>
    internal static void UseHttpClient(HttpClient client) => _http = client;

    // ---- the calls ----

    /// <summary>
    /// Find a club by words in its name.
    /// </summary>
    internal static Task<Reply> SearchAsync(string words, CancellationToken ct = default)
        => GetAsync("/v1/clubs?search=" + Uri.EscapeDataString(words), ct);

    /// <summary>
    /// A club's slim records - one per entry, with its fleets. No courses.
    /// </summary>
    internal static Task<Reply> GetClubAsync(string code, CancellationToken ct = default)
        => GetAsync("/v1/clubs/" + Uri.EscapeDataString(code), ct);

    /// <summary>
    /// One race's full record - the whole document as the club uploaded it, courses and all.
    /// </summary>
    internal static Task<Reply> GetRaceAsync(string code, string raceId, CancellationToken ct = default)
        => GetAsync("/v1/clubs/" + Uri.EscapeDataString(code) + "/races/" + Uri.EscapeDataString(raceId), ct);

    // ---- the request itself ----

    static async Task<Reply> GetAsync(string path, CancellationToken ct)
    {
        // Trimming the base's trailing slash keeps the joined address from doubling it, since
        // every path starts with one.
        using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl.TrimEnd('/') + path);
        request.Headers.TryAddWithoutValidation("User-Agent", "SyneVan");
        request.Headers.TryAddWithoutValidation("Accept", "application/json");

        using var response = await Http.SendAsync(request, ct);
        // 204 and 304 carry no body by definition, so they are read as empty rather than asking
        // the content for one.
        string body = response.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotModified
            ? ""
            : await response.Content.ReadAsStringAsync(ct);

        // Every failure the service has comes back as {"error": "<code>", "message": "<text>"} - a code a
        // program can match and a sentence a person can read. Look at it only when the body says that's
        // what it is; anything else leaves both blank.
        string code = "", message = "";
        // Only a body that opens with a brace is tried as JSON; a plain-text or HTML error page
        // skips parsing and leaves both fields blank.
        if (body.Length > 0 && body[0] == '{')
        {
            // A body that starts like JSON but isn't is swallowed here, so a malformed answer
            // still comes back as a Reply with its status and raw body.
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                    code = e.GetString() ?? "";
                if (doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                    message = m.GetString() ?? "";
            }
            catch (JsonException) { }
        }

        // The status is passed back unjudged; callers decide with Ok, NotFound or
        // SearchUnavailable.
        return new Reply(response.StatusCode, body, code, message);
    }

    // ---- reading a failure ----

    /// <summary>
    /// True when the service isn't there to be asked. The search has to tell this apart from "no club by
    /// that name": a service that's down reports nothing, and silence would read as a search that went
    /// nowhere.
    /// </summary>
    internal static bool SearchUnavailable(Reply r)
        => r.Status is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented;

    /// <summary>
    /// The sentence to show for a failed reply that isn't one of the specific cases the caller handles.
    /// The service's own message is shown when it sent one; otherwise a fixed line of ours.
    /// </summary>
    internal static string Explain(Reply r) => r.Status switch
    {
        HttpStatusCode.TooManyRequests => "The yacht clubs' service is busy. Try again in a few minutes.",
        HttpStatusCode.ServiceUnavailable => r.Message.Length > 0 ? r.Message : "The yacht clubs' service isn't answering just now. Try again later.",
        HttpStatusCode.BadRequest => r.Message.Length > 0 ? r.Message : "The yacht clubs' service didn't understand that.",
        _ => r.Message.Length > 0 ? r.Message : $"the yacht clubs' service answered {(int)r.Status}"
    };

    /// <summary>
    /// "Couldn't reach" - the one failure every caller speaks the same way about.
    /// </summary>
    internal const string Unreachable = "Couldn't reach the yacht clubs' service. Check your internet connection and try again. Nothing has been changed.";
}
