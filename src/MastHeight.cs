namespace SyneVan;

/// <summary>
/// A boat's stick height resolution — own entered value ▸ IRC-rating estimate ▸ class band default ▸ fleet default 15 m.
/// </summary>
public static class MastHeight
{
    /// <summary>Fleet-wide fallback when no band default or entered value is available.</summary>
    public const double FallbackMetres = 15.0;

    /// <summary>Absolute floor for the IRC-rating estimate.</summary>
    private const double MinimumMetres = 6.0;

    /// <summary>Resolve a fleet boat's stick height — see <see cref="Resolve"/> for the ladder.</summary>
    public static Resolved For(Competitor boat, List<ClassBand>? bands = null) => Resolve(boat.MastHeightM, boat.Class, bands, boat.Type, boat.Rating);

    /// <summary>Resolve OUR boat's stick height from localSettings — see <see cref="Resolve"/> for the ladder.</summary>
    public static Resolved ForOurBoat(List<ClassBand>? bands = null) => Resolve(AppSettings.MastHeightM, AppSettings.BoatClass, bands, AppSettings.OurBoatRatingType, AppSettings.OurBoatRating);

    /// <summary>For callers that hold the raw own-value/class-name pair rather than a <see cref="Competitor"/> or the settings.</summary>
    public static Resolved Of(double own, string? className, List<ClassBand>? bands = null, HandicapType type = HandicapType.IRC, double rating = 0) => Resolve(own, className, bands, type, rating);

    /// <summary>
    /// An entered value wins. Otherwise an IRC-rated boat's rating gives an estimate (never for a Multihull, whose band default is the better guide), then the class band default, then <see cref="FallbackMetres"/>.
    /// </summary>
    private static Resolved Resolve(double own, string? className, List<ClassBand>? bands, HandicapType type, double rating)
    {
        // Only a positive entry counts as entered. Zero or a negative value falls through to the
        // estimates.
        if (own > 0)
            return new(own, false, "entered");

        // A null class name becomes empty. Trimming lets padded names still match "Multihull" and
        // the band names.
        string name = (className ?? "").Trim();
        // A zero rating or a non-IRC type skips the estimate and goes on to the band default.
        if (!string.Equals(name, "Multihull", StringComparison.OrdinalIgnoreCase) && type == HandicapType.IRC && rating > 0)
            return new(FromIrcRating(rating), true, $"IRC {rating:0.000} estimate");

        // The bands are read from file only when the caller passed none and no earlier step
        // returned.
        bands ??= FileManager.LoadClassBands();
        if (name.Length > 0)
        {
            // The first band whose trimmed name matches, ignoring case, wins. Later duplicates are
            // ignored.
            var band = bands.FirstOrDefault(b => string.Equals((b.Name ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase));
            // A band default of zero or less counts as having no default, so the fleet default
            // applies.
            if (band is not null && band.DefaultMastHeightM > 0)
                return new(band.DefaultMastHeightM, true, $"{name} default");
        }
        return new(FallbackMetres, true, "fleet default");
    }

    /// <summary>
    /// Worked example: a TCC of 1.000 gives 21.3 − 5.1 = 16.2 m. A TCC of 0.500 gives 5.55 m, which
    /// is raised to the 6 m floor.
    /// </summary>
    private static double FromIrcRating(double tcc) => Math.Max(MinimumMetres, 21.3 * tcc - 5.1);
    /// <summary>The height a missing "Height (m)" entry falls back to — the same ladder as <see cref="Of"/> without an entered value.</summary>
    public static double DefaultFor(string? className, List<ClassBand>? bands = null, HandicapType type = HandicapType.IRC, double rating = 0) => Resolve(0, className, bands, type, rating).Metres;
    /// <summary>How this resolved value is displayed — "15 m" when the boat has its own entered reading, "15 m (fleet default)" when it's defaulted, so it's honest about falling back.</summary>
    public static string Format(Resolved r) => r.IsDefault ? $"{r.Metres:0.#} m ({r.Source})" : $"{r.Metres:0.#} m";

    /// <summary>A resolved stick height — see <see cref="Source"/> for what produced it.</summary>
    /// <param name="Metres">The height to use, in metres — own-entered, estimated, band default, or <see cref="FallbackMetres"/>.</param>
    /// <param name="IsDefault"><c>false</c> only when the boat has its own entered value; every other path is a fallback, shown as such rather than passed off as told-to-us.</param>
    /// <param name="Source">A human-readable account of which level produced <paramref name="Metres"/>, for display/debugging.</param>
    public readonly record struct Resolved(double Metres, bool IsDefault, string Source);
}
