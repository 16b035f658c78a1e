namespace SyneVan;

public class CrewAvailability
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid RaceId { get; set; }
    public Guid CrewId { get; set; }
    public AvailabilityStatus Status { get; set; }
}

/// <summary>
/// One crewmember's answer for one race, kept in a single list that holds everyone's answers.
/// </summary>
public static class Availability
{
    /// <summary>
    /// Crew who haven't replied are Unknown and carry no record of their own.
    /// </summary>
    public static AvailabilityStatus Get(List<CrewAvailability> all, Guid raceId, Guid crewId)
        => all.FirstOrDefault(a => a.RaceId == raceId && a.CrewId == crewId)?.Status
           ?? AvailabilityStatus.Unknown;

    public static void Set(List<CrewAvailability> all, Guid raceId, Guid crewId, AvailabilityStatus status)
    {
        // Removing first keeps at most one record per race and crewmember, even when older
        // duplicates are present.
        all.RemoveAll(a => a.RaceId == raceId && a.CrewId == crewId);
        // Unknown is stored as no record, so setting Unknown just clears the answer.
        if (status != AvailabilityStatus.Unknown)
            all.Add(new CrewAvailability { RaceId = raceId, CrewId = crewId, Status = status });
    }

    /// <summary>
    /// Copies each answer given for one race to another race, for every crewmember who has no
    /// record for that race yet. Returns how many answers were brought forward.
    /// </summary>
    public static int CarryAcross(List<CrewAvailability> all, Guid fromRaceId, Guid toRaceId)
    {
        // Empty ids and a race copied onto itself carry nothing.
        if (fromRaceId == Guid.Empty || toRaceId == Guid.Empty || fromRaceId == toRaceId) return 0;

        var carried = 0;
        // Copied to a list because the loop adds to all while it walks the source.
        var source = all.Where(a => a.RaceId == fromRaceId && a.Status != AvailabilityStatus.Unknown).ToList();
        foreach (var a in source)
        {
            // An answer already given for the target race, even one added earlier in this loop, is
            // never overwritten.
            if (all.Any(x => x.RaceId == toRaceId && x.CrewId == a.CrewId)) continue;

            all.Add(new CrewAvailability
            {
                RaceId = toRaceId,
                CrewId = a.CrewId,
                Status = a.Status,
            });
            carried++;
        }
        return carried;
    }

    public static string Label(AvailabilityStatus s) => s switch
    {
        AvailabilityStatus.Available => "Available",
        AvailabilityStatus.Maybe => "Maybe",
        AvailabilityStatus.Unavailable => "Can't make it",
        _ => "No reply",
    };

    /// <summary>
    /// The short form of an answer.
    /// </summary>
    public static string ShortLabel(AvailabilityStatus s) => s switch
    {
        AvailabilityStatus.Available => "IN",
        AvailabilityStatus.Maybe => "MAYBE",
        AvailabilityStatus.Unavailable => "OUT",
        _ => "—",
    };

    /// <summary>
    /// The brand colour key an answer takes: green · amber · coral, and muted for no reply.
    /// </summary>
    public static string ColorKey(AvailabilityStatus s) => s switch
    {
        AvailabilityStatus.Available => "BrandGreen",
        AvailabilityStatus.Maybe => "BrandAmber",
        AvailabilityStatus.Unavailable => "BrandCoral",
        _ => "BrandMuted",
    };
}
