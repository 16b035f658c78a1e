namespace SyneVan;

/// <summary>
/// The positions a crew member can start the race in.
/// </summary>
public static class CrewStartPositions
{
    /// <summary>The deliberate blank — no position chosen.</summary>
    public const string Unassigned = "—";

    /// <summary>First entry is <see cref="Unassigned"/>.</summary>
    public static readonly List<string> All = new()
    {
        Unassigned, "Helm", "Navigator", "Tactician",
        "Main Trim", "Jib Trim", "Pit", "Mast", "Bow", "Floater",
    };
}

/// <summary>
/// The recognised sailing and safety qualifications a crew member can hold.
/// </summary>
public static class CrewQualifications
{
    /// <summary>
    /// There is no custom list or legacy rename table here, so this list is the whole set offered.
    /// Renaming an entry gives crew saved under the old name nothing to map them forward.
    /// </summary>
    public static readonly List<string> All = new()
    {
        "RYA Day Skipper", "RYA Coastal Skipper",
        "RYA Yachtmaster Coastal", "RYA Yachtmaster Offshore", "RYA Yachtmaster Ocean",
        "RYA VHF SRC", "ICC", "STCW Basic Safety Training",
        "First Aid", "Sea Survival", "Powerboat Level 2",
    };
}
