using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace SyneVan;

/// <summary>
/// Fetches tide predictions from WorldTides (https://www.worldtides.info) for a
/// race venue: high/low extremes plus a height series, in one request.
///
/// "Source" is attributed to the station when the API names one, otherwise to
/// "WorldTides · tide point lat, lon" (the API's own responseLat/responseLon —
/// the nearest modelled grid point that answered), followed by the datum the
/// heights are relative to and when they were fetched.
///
/// Returned entries use LOCAL wall-clock times, matching <see cref="TideInfo"/>:
/// the request sends times as unix seconds so it's exact either way, and only
/// the response parsing converts back to local.
/// </summary>
public static class WorldTidesService
{
    internal static string Endpoint { get; set; } = "https://www.worldtides.info/api/v3";
    // Heights every 30 minutes.
    private const int HeightStepSeconds = 1800;

    /// <summary>
    /// One shared client serves every request, and the 15-second limit applies to each request. A
    /// datum retry can therefore take about twice as long.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    /// <param name="fromLocal">Start of the wanted coverage, local time.</param>
    /// <param name="toLocal">End of the wanted coverage, local time — the request
    /// length is from <paramref name="fromLocal"/> to this one, at least 24 hours.</param>
    public static async Task<FetchResult> FetchAsync(double latDeg, double lonDeg, string apiKey, DateTime fromLocal, DateTime toLocal)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
            return new FetchResult { Error = "No WorldTides API key configured." };
        // A position of exactly 0,0 is treated as not yet set, so a venue there cannot be fetched.
        if (latDeg == 0 && lonDeg == 0)
            return new FetchResult { Error = "Set the race latitude/longitude first." };

        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
            return new FetchResult { Error = "No internet connection." };

        // The local wall-clock start is turned into unix seconds using the local UTC offset at
        // that moment, so the request is independent of the server's time zone.
        var startUtc = new DateTimeOffset(fromLocal, TimeZoneInfo.Local.GetUtcOffset(fromLocal)).ToUnixTimeSeconds();
        // The length is never under 24 hours: 06:00 to 18:00 gives 43200 s, raised to 86400. A
        // toLocal before fromLocal also falls back to 86400.
        var lengthSeconds = (int)Math.Max(24 * 3600, (toLocal - fromLocal).TotalSeconds);

        // Ask for chart-datum heights; if the API rejects the datum, retry with
        // its default (null = no datum parameter).
        var result = await TryFetchAsync(latDeg, lonDeg, apiKey, startUtc, lengthSeconds, datum: "CD");
        // Only an error whose text mentions "datum" triggers the one retry without a datum. Every
        // other failure is returned as it is, so there are at most two requests.
        if (!result.Ok && result.Error is not null && result.Error.Contains("datum", StringComparison.OrdinalIgnoreCase))
            result = await TryFetchAsync(latDeg, lonDeg, apiKey, startUtc, lengthSeconds, datum: null);
        return result;
    }

    private static async Task<FetchResult> TryFetchAsync(double latDeg, double lonDeg, string apiKey, long startUtc, int lengthSeconds, string? datum)
    {
        // Coordinates are formatted with the invariant culture so a comma-decimal locale cannot
        // produce "lat=50,5". Only the key is escaped.
        var url = $"{Endpoint}?extremes&heights&step={HeightStepSeconds}" +
                  $"&lat={latDeg.ToString(CultureInfo.InvariantCulture)}&lon={lonDeg.ToString(CultureInfo.InvariantCulture)}" +
                  $"&start={startUtc}&length={lengthSeconds}" +
                  (datum is not null ? $"&datum={datum}" : "") +
                  $"&key={Uri.EscapeDataString(apiKey)}";
        try
        {
            using var response = await Http.GetAsync(url);
            var body = await response.Content.ReadAsStringAsync();

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // The API's own error text is checked before the status code so it wins over a bare
            // status number. A non-JSON body throws at Parse and ends in the parse-error result.
            if (root.TryGetProperty("error", out var err))
                return new FetchResult { Error = err.GetString() ?? "Unknown WorldTides error." };
            if (!response.IsSuccessStatusCode)
                return new FetchResult { Error = $"WorldTides returned {(int)response.StatusCode}." };
            if (!root.TryGetProperty("extremes", out var extremes) || extremes.ValueKind != JsonValueKind.Array)
                return new FetchResult { Error = "No extremes in response." };

            // responseLat/responseLon are the nearest model grid point that
            // answered; responseDatum is the datum the heights actually use.
            // A station name, when present, is preferred as the source.
            double? responseLat = Number(root, "responseLat");
            double? responseLon = Number(root, "responseLon");
            var station = Text(root, "station");
            // The datum label falls back from the response, to the requested datum, to "MSL" when
            // none is named.
            var modelDatum = Text(root, "responseDatum") ?? Text(root, "datum") ?? datum ?? "MSL";
            // The label is built once and shared by every entry and by the height series. The
            // fetched time is the local clock at parse time.
            var whoLabel = "WorldTides" + (station is not null ? $" · {station}"
                                                                : (responseLat is not null && responseLon is not null ? $" · tide point {TideInfo.Position(responseLat.Value, responseLon.Value)}" : ""))
                + $" · heights above {TideInfo.DatumWords(modelDatum)}" + $" · fetched {DateTime.Now:ddd d MMM HH:mm}";

            var entries = new List<TideEntry>();
            foreach (var item in extremes.EnumerateArray())
            {
                if (!item.TryGetProperty("dt", out var dtEl) || !item.TryGetProperty("type", out var typeEl)) continue;
                // A dt that is not an integral number throws here and fails the whole fetch
                // through the catch below, rather than skipping the entry.
                var epoch = dtEl.GetInt64();
                var typeStr = typeEl.GetString();
                if (string.IsNullOrEmpty(typeStr)) continue;

                entries.Add(new TideEntry
                {
                    Time = DateTimeOffset.FromUnixTimeSeconds(epoch).ToLocalTime().DateTime,
                    Kind = typeStr.Equals("High", StringComparison.OrdinalIgnoreCase) ? TideKind.High : TideKind.Low,
                    HeightM = Number(item, "height"),
                    Source = whoLabel,
                    SourceLat = latDeg,   // the venue the request asked for (responseLat is the snapped grid point)
                    SourceLon = lonDeg,
                });
            }

            // The heights series (30-min steps), kept only when present and usable.
            TideHeightSeries? heights = null;
            if (root.TryGetProperty("heights", out var heightsEl) && heightsEl.ValueKind == JsonValueKind.Array)
            {
                var points = new List<TideHeightPoint>();
                foreach (var item in heightsEl.EnumerateArray())
                {
                    // A fractional dt passes this check but still throws at GetInt64, failing the
                    // whole fetch.
                    if (!item.TryGetProperty("dt", out var dtEl) || dtEl.ValueKind != JsonValueKind.Number) continue;
                    var height = Number(item, "height");
                    if (height is null || double.IsNaN(height.Value) || double.IsInfinity(height.Value)) continue;
                    points.Add(new TideHeightPoint
                    {
                        Time = DateTimeOffset.FromUnixTimeSeconds(dtEl.GetInt64()).ToLocalTime().DateTime,
                        HeightM = height.Value,
                    });
                }
                var series = new TideHeightSeries { Source = whoLabel, Points = points }.From(DateTime.MinValue);
                // An unusable series leaves Heights null while the result stays Ok.
                if (series.IsUsable) heights = series;
            }

            // Ok is true even when no extremes were parsed.
            return new FetchResult { Ok = true, Entries = entries, Heights = heights };
        }
        catch (TaskCanceledException) { return new FetchResult { Error = "Request timed out." }; }
        catch (HttpRequestException ex) { return new FetchResult { Error = $"Network error: {ex.Message}" }; }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { return new FetchResult { Error = "Couldn't parse WorldTides response." }; }
    }

    private static double? Number(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    /// <summary>
    /// Whitespace-only strings count as absent, and kept values are trimmed.
    /// </summary>
    private static string? Text(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString())
            ? v.GetString()!.Trim() : null;

    /// <summary>
    /// Entries is never null. Error is null whenever Ok is true.
    /// </summary>
    public class FetchResult
    {
        public bool Ok { get; init; }
        public List<TideEntry> Entries { get; init; } = new();
        public TideHeightSeries? Heights { get; init; }
        public string? Error { get; init; }
    }
}
