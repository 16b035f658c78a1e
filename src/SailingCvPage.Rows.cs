/*
 * Holds the row types for the sailing CV page: a race row, and a sort wrapper that pairs one with
 * date, year, distance and percentile keys.
 */
namespace SyneVan;

public partial class SailingCvPage : ContentPage
{
    private static readonly string[] SeedRaceNames = { "Fastnet", VariousRaceName };

    private class CvRaceSortRow
    {
        public DateTime DateKey;
        public int YearKey;
        public double DistanceNm;
        /// <summary>
        /// Nullable, so a race with no percentile stays distinct from one at zero.
        /// </summary>
        public double? AvgPercentile;
        /// <summary>
        /// Starts as an empty race row, so a new wrapper never holds null.
        /// </summary>
        public SailingRaceRow Row = new SailingRaceRow();
    }

    private class SailingRaceRow
    {
        public Guid Id { get; set; }
        public bool IsManual { get; set; }
        /// <summary>
        /// True only when Result has non-whitespace text.
        /// </summary>
        public bool HasResult => !string.IsNullOrWhiteSpace(Result);
        public bool IsHighlighted { get; set; }
        public string Name { get; set; } = "";
        public int Year { get; set; }
        public string When { get; set; } = "";
        public string Result { get; set; } = "";
        public string Type { get; set; } = "";
        public string Boat { get; set; } = "";
    }
}
