/*
 * Holds one competitor's record: a random new id, name, handicap rating and type, class, boat
 * details and race flags.
 */
namespace SyneVan;

public class Competitor
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public double Rating { get; set; } = 1.0;
    public HandicapType Type { get; set; }
    public string Class { get; set; } = "";
    public string BoatType { get; set; } = "";
    public string SailNumber { get; set; } = "";
    public double MastHeightM { get; set; }
    /// <summary>
    /// New competitors start entered in this race.
    /// </summary>
    public bool InThisRace { get; set; } = true;
    public bool IsMain { get; set; }
}
