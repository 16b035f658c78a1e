using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Maui.Networking;

namespace SyneVan;

/// <summary>Fetches high/low tide predictions from NOAA's CO-OPS API (US stations only).
/// <para>
/// No API key needed — passes `product=predictions&amp;…&amp;interval=hilo` and gets back up to
/// 31 days of high and low tide times + heights for the station.
/// Heights come back in metres above `MLLW` (Mean Lower Low Water).</para>
/// Returns `FetchResult.Ok == false` if the station ID is missing, the device is offline,
/// the request fails, or NOAA returns an error envelope.
/// </summary>
public static class NoaaTideService
{
    internal static string Endpoint { get; set; } = "https://api.tidesandcurrents.noaa.gov/api/prod/datagetter";
    /// <summary>
    /// One shared client for all calls. On timeout the GetAsync throws TaskCanceledException, which
    /// is handled below.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public class FetchResult
    {
        public bool Ok { get; init; }
        public string? Error { get; init; }
        public List<TideEntry> Entries { get; init; } = [];
    }

    public static async Task<FetchResult> FetchAsync(string stationId, DateTime fromLocal, DateTime toLocal)
    {
        if (string.IsNullOrWhiteSpace(stationId))
            return new FetchResult { Error = "No station ID configured." };

        // Checked before building the request so an offline device fails fast instead of waiting
        // out the 15 s timeout.
        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
            return new FetchResult { Error = "No internet connection." };

        // Cap to NOAA's 31-day window.
        if (toLocal > fromLocal.AddDays(31)) toLocal = fromLocal.AddDays(31);

        // Only the dates are sent, so the range covers whole days. lst_ldt makes the returned
        // times station local standard/daylight time.
        var url = $"{Endpoint}?product=predictions&application=SyneVan&interval=hilo" +
                  $"&datum=MLLW&time_zone=lst_ldt&units=metric&format=json" +
                  $"&station={Uri.EscapeDataString(stationId)}" +
                  $"&begin_date={fromLocal:yyyyMMdd}&end_date={toLocal:yyyyMMdd}";

        try
        {
            // The body is read and parsed even on non-2xx responses, so NOAA's own error message
            // can be returned.
            using var resp = await Http.GetAsync(url);
            var body = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // NOAA returns HTTP 200 on application errors too — peek for an `error` node.
            if (root.TryGetProperty("error", out var err) && err.TryGetProperty("message", out var msg))
                return new FetchResult { Error = msg.GetString() ?? "Unknown NOAA error." };

            // Checked after the error node, so a NOAA message wins over the bare status code.
            // Non-JSON error bodies throw JsonException instead.
            if (!resp.IsSuccessStatusCode)
                return new FetchResult { Error = $"NOAA returned {(int)resp.StatusCode}." };

            if (!root.TryGetProperty("predictions", out var preds) || preds.ValueKind != JsonValueKind.Array)
                return new FetchResult { Error = "No predictions in response." };

            // Built once and shared by every entry from this fetch. The timestamp is device local
            // time.
            var source = $"NOAA station {stationId} · heights above {TideInfo.DatumWords("MLLW")} · fetched {DateTime.Now:ddd d MMM HH:mm}";
            var entries = new List<TideEntry>();
            foreach (var p in preds.EnumerateArray())
            {
                // Each entry is `{"t": "2026-06-06 11:57", "v": "1.21", "type": "H"}`.
                // Heights are stringified numbers; `type` is "H" for high, "L" for low.
                var tStr = p.TryGetProperty("t", out var tEl) ? tEl.GetString() : null;
                var kind = p.TryGetProperty("type", out var kEl) ? kEl.GetString() : null;

                // Entries without a time or type are dropped rather than failing the whole fetch.
                if (string.IsNullOrEmpty(tStr) || string.IsNullOrEmpty(kind)) continue;
                // AssumeLocal tags station-local times as device-local. These match only when the
                // device is in the station's zone.
                if (!DateTime.TryParseExact(tStr, "yyyy-MM-dd HH:mm",
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var t))
                    continue;

                var vStr = p.TryGetProperty("v", out var vEl) ? vEl.GetString() : null;
                double? h = null;
                // A missing or unparsable height leaves HeightM null, but the entry is still kept.
                if (!string.IsNullOrEmpty(vStr) && double.TryParse(vStr, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var hv)) h = hv;

                // Any type other than exactly "H" becomes Low.
                entries.Add(new TideEntry
                {
                    Time = t,
                    Kind = kind == "H" ? TideKind.High : TideKind.Low,
                    HeightM = h,
                    Source = source,
                });
            }
            // Ok is true even when the predictions array is empty.
            return new FetchResult { Ok = true, Entries = entries };
        }
        catch (TaskCanceledException) { return new FetchResult { Error = "Request timed out." }; }
        catch (HttpRequestException ex) { return new FetchResult { Error = "Network error: " + ex.Message }; }
        catch (JsonException) { return new FetchResult { Error = "Couldn't parse NOAA response." }; }
    }
}
