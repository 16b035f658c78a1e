/*
 * One tide extreme: its time, whether it is high or low, an optional height, and the source it
 * came from.
 */
namespace SyneVan;

public class TideEntry
{
    public DateTime Time { get; set; }

    public TideKind Kind { get; set; }

    public double? HeightM { get; set; }

    public string? Source { get; set; }

    public double? SourceLat { get; set; }
    public double? SourceLon { get; set; }

    public Guid Id { get; set; } = Guid.NewGuid();
}
