/*
 * Turns a JSON card body into an immutable tour of one or more systems, or null. Parse reads
 * start, hours and the systems array, checks every entry, and only then calls the private
 * constructor, so each instance has passed the checks. Malformed JSON, missing properties, values
 * of the wrong JSON kind and unparsable dates end in the catch and become null.
 */
using System.Text.Json;
using System.Globalization;

namespace SyneVan;

/// <summary>
/// The multi-system Watch System Tour card payload.
/// </summary>
public sealed class WatchSystemTour
{
    public DateTime Start { get; }
    public int Hours { get; }
    public IReadOnlyList<TourSystem> Systems { get; }

    private WatchSystemTour(DateTime start, int hours, List<TourSystem> systems)
    {
        Start = start;
        Hours = hours;
        Systems = systems;
    }

    /// <summary>Parses and validates a card body, returning null if anything is off.</summary>
    public static WatchSystemTour? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A JSON null start becomes an empty string, which DateTime.Parse rejects with a
            // FormatException that is caught below.
            var start = DateTime.Parse(root.GetProperty("start").GetString() ?? "",
                CultureInfo.InvariantCulture, DateTimeStyles.None);
            int hours = root.GetProperty("hours").GetInt32();
            // The range is 1 to 336 hours (14 × 24); for example, 0 or 337 gives null.
            if (hours is < 1 or > 336) return null;

            var systems = new List<TourSystem>();
            foreach (var s in root.GetProperty("systems").EnumerateArray())
            {
                string code = s.GetProperty("code").GetString() ?? "";
                string image = s.GetProperty("image").GetString() ?? "";
                int w = s.GetProperty("imageWidth").GetInt32();
                int h = s.GetProperty("imageHeight").GetInt32();
                // Only the crew array's length is used, and its elements are never read.
                int crew = s.GetProperty("crew").GetArrayLength();
                // A single invalid entry rejects the whole card.
                if (code.Length == 0 || !IsAssetName(image)) return null;
                if (w < 1 || h < 1 || crew < 1) return null;
                systems.Add(new TourSystem(code, image, w, h, crew));
            }
            // An empty systems array also yields null.
            return systems.Count == 0 ? null : new WatchSystemTour(start, hours, systems);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException
                                  or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    // A bare relative .png asset name, nothing else.
    private static bool IsAssetName(string name)
        => name.Length > 4 && name.EndsWith(".png", StringComparison.Ordinal)
           && !name.Contains("..") && !name.StartsWith('/')
           && name.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_' or '.' or '/');

    /// <summary>One system's entry in a tour card.</summary>
    public sealed record TourSystem(string Code, string Image, int Width, int Height, int CrewCount);
}
