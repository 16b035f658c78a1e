/*
 * Pairs a moment in time with a height that is always present.
 */
namespace SyneVan;

public class TideHeightPoint
{
    public DateTime Time { get; set; }

    public double HeightM { get; set; }
}
