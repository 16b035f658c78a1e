namespace SyneVan;

public class MarkPingRound
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Holds at most one entry per competitor when added through MarkPingRounds.Ping.
    /// </summary>
    public List<MarkPingEntry> Entries { get; set; } = new();

    // True when the round was started by a watch session.
    public bool FromWatch { get; set; }

    // Watch session this round belongs to, and our boat's ping time in it.
    public long? WatchSessionId { get; set; }
    /// <summary>
    /// Our boat's time is kept here, not in Entries.
    /// </summary>
    public DateTime? OurTime { get; set; }

    // Set when a crew member shared this round.
    public Guid? SharedByCrewId { get; set; }
    public Guid? SharedRoundId { get; set; }
}

public class MarkPingEntry
{
    public Guid CompetitorId { get; set; }
    public DateTime PingedAt { get; set; }
}
