/*
 * Holds one race entered by hand: the race, boat, crew role and free-text results, plus optional
 * numeric overall and class placings. A computed flag reports whether any numeric placing is set,
 * and JSON serialization leaves it out.
 */
using System.Text.Json.Serialization;

namespace SyneVan;

public class ManualRace
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int Year { get; set; }
    public string Name { get; set; } = "";
    public int LengthNm { get; set; }

    public string Boat { get; set; } = "";
    public string BoatType { get; set; } = "";
    public int Count { get; set; }                    // fleet size
    public string Role { get; set; } = "";            // e.g. "skipper"
    public string Result { get; set; } = "";          // e.g. "1st out of 12"
    public string ResultOverall { get; set; } = "";   // e.g. "3rd out of 6"
    public string ResultClass { get; set; } = "";     // e.g. "1st out of 3"

    /// <summary>
    /// Zero means no numeric placing; HasNumericResult checks only the two positions, never the
    /// fleet sizes.
    /// </summary>
    public int ResultOverallPosition { get; set; }
    public int ResultOverallFleet { get; set; }
    public int ResultClassPosition { get; set; }
    public int ResultClassFleet { get; set; }

    [JsonIgnore]
    public bool HasNumericResult => ResultOverallPosition > 0 || ResultClassPosition > 0;
}
