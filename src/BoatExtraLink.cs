namespace SyneVan;

/// <summary>A link kept with the boat's details, with a label to show for it.</summary>
public class BoatExtraLink
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Label { get; set; } = "";

    public string Url { get; set; } = "";
}
