namespace SyneVan;

/// <summary>
/// A crewmember's card as a stored envelope: the Id it is filed under, the stamp the merge
/// rule goes by, and the card as its own JSON.
/// </summary>
public class StoredCrewCv
{
    public Guid Id { get; set; }
    /// <summary>
    /// The merge rule keeps whichever copy has the higher value here.
    /// </summary>
    public long At { get; set; }
    public string Json { get; set; } = "";
}
