using System.Globalization;
using System.Text.Json;

namespace SyneVan;

/// <summary>
/// A place name to its position, over the network (Open-Meteo's geocoding search, the same
/// provider as the forecast). With a position to lean towards, the nearest of the places found
/// wins, so a name that is not unique finds the one meant. Null when nothing is found, offline,
/// or on any failure.
/// </summary>
public static class PlaceGeocoder
{
    internal static string Endpoint { get; set; } = "https://geocoding-api.open-meteo.com/v1/search";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static async Task<(double Lat, double Lon)?> ResolveAsync(string name, (double Lat, double Lon)? near)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        try
        {
            if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet) return null;

            var url = Endpoint + "?name=" + Uri.EscapeDataString(name.Trim()) + "&count=10&format=json";
            using var doc = JsonDocument.Parse(await Http.GetStringAsync(url));
            if (!doc.RootElement.TryGetProperty("results", out var results) || results.ValueKind != JsonValueKind.Array)
                return null;

            var found = new List<(double Lat, double Lon)>();
            foreach (var r in results.EnumerateArray())
                if (r.TryGetProperty("latitude", out var la) && la.ValueKind == JsonValueKind.Number
                    && r.TryGetProperty("longitude", out var lo) && lo.ValueKind == JsonValueKind.Number)
                    found.Add((la.GetDouble(), lo.GetDouble()));
            if (found.Count == 0) return null;

            // The service lists the likeliest first; a bias picks the closest instead.
            return near is { } n
                ? found.OrderBy(p => NavLights.DistanceKm(n.Lat, n.Lon, p.Lat, p.Lon)).First()
                : found[0];
        }
        catch (Exception)
        {
            return null;
        }
    }
}
