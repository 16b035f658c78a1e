namespace SyneVan;

// Practice mode races a boat against a small fleet of made-up rivals whose
// ratings are shaped around the boat's own.
internal static class PracticeFleet
{
    // The BoatType every practice competitor carries.
    internal const string BoatTypeLabel = "Practice boat";

    // Practice boats are named after their colour with this in front.
    const string NamePrefix = "SyneVan ";

    // Each rival's TCF is a multiple of our rating and its PHRF an offset
    // from it in s/nm.
    static readonly (string Mark, double TcfOffset, double PhrfOffset)[] Boats =
    [
        ("Red",     1.06, +45),
        ("Blue",    1.03, +24),
        ("Green",   1.01,  +6),
        ("Yellow",  0.99,  -6),
        ("Orange",  0.97, -24),
        ("Purple",  0.94, -45),
    ];

    // No rating on the boat would put every TCF boat at 1.0 × 0 = 0, so the
    // fleet is built around a neutral 1.0 instead.
    internal const double FallbackIrc = 1.0;

    // Whether a competitor is one of the practice boats, by name.
    internal static bool IsPractice(Competitor boat)
    {
        string name = (boat.Name ?? "").Trim();
        // Matches only the exact prefixed colour names, ignoring case and outer spaces.
        return Boats.Any(b => string.Equals(name, NamePrefix + b.Mark, StringComparison.OrdinalIgnoreCase));
    }

    // Whether the candidate's name is already used by one of the existing boats.
    internal static bool NameTaken(IEnumerable<Competitor> existing, Competitor candidate)
        => existing.Any(e => string.Equals((e.Name ?? "").Trim(), candidate.Name, StringComparison.OrdinalIgnoreCase));

    // Builds the practice fleet in our handicap type; IRC boats are put into the
    // first of `bands` that matches their rating.
    internal static List<Competitor> Build(double ourRating, HandicapType ourType, IReadOnlyList<ClassBand> bands)
    {
        // A rating of zero or below, or NaN, switches the fleet to IRC around the fallback,
        // whatever our type is.
        var type = ourRating > 0 ? ourType : HandicapType.IRC;
        double our = ourRating > 0 ? ourRating : FallbackIrc;
        var fleet = new List<Competitor>(Boats.Length);
        for (int i = 0; i < Boats.Length; i++)
        {
            var (mark, tcf, phrfOffset) = Boats[i];
            // PHRF example: our 120 gives Red 165 and Purple 75; our 30 would give Purple -15,
            // clamped to 1.
            double rating = type != HandicapType.IRC
                ? Math.Max(1, Math.Round(our + phrfOffset))   // never 0 or below
                : Math.Round(our * tcf, 3);
            // PHRF boats always get an empty class; so do IRC boats that no band matches.
            string band = "";
            if (type == HandicapType.IRC)
            {
                // The first matching band wins, so band order decides overlaps.
                var m = bands.FirstOrDefault(b => b.Matches(rating));
                if (m != null && !string.IsNullOrWhiteSpace(m.Name)) band = m.Name;
            }
            fleet.Add(new Competitor
            {
                Name = NamePrefix + mark,
                BoatType = BoatTypeLabel,
                SailNumber = $"JT {i + 1}",
                Type = type,
                Rating = rating,
                Class = band,
            });
        }
        return fleet;
    }

    // The rating the fleet is built around, as text.
    internal static string Describe(double ourRating, HandicapType ourType)
        => !(ourRating > 0) ? $"IRC {FallbackIrc:0.000}"
         : ourType != HandicapType.IRC ? $"PHRF {ourRating:0} s/nm" : $"IRC {ourRating:0.000}";
}
