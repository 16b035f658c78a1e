namespace SyneVan;

/// <summary>
/// Mark-rounding pings (land-relayed or watch-direct).
/// </summary>
public static class MarkPingRounds
{
    public static MarkPingEntry? EntryFor(MarkPingRound round, Guid competitorId) =>
        round.Entries.FirstOrDefault(e => e.CompetitorId == competitorId);

    /// <summary>
    /// A repeat ping for the same competitor overwrites its time, so the entry list never gains a
    /// duplicate.
    /// </summary>
    public static void Ping(MarkPingRound round, Guid competitorId, DateTime at)
    {
        var existing = EntryFor(round, competitorId);
        if (existing != null)
            existing.PingedAt = at;
        else
            round.Entries.Add(new MarkPingEntry { CompetitorId = competitorId, PingedAt = at });
    }

    /// <summary>
    /// Removes every entry for the competitor. Nothing happens if there is none.
    /// </summary>
    public static void ClearEntry(MarkPingRound round, Guid competitorId) =>
        round.Entries.RemoveAll(e => e.CompetitorId == competitorId);

    // Watch session channel: our boat's ping lands on the round as OurTime;
    // another boat's lands on its entry. A new session starts a new round.
    public static void ApplyWatchPing(
        List<MarkPingRound> rounds, long sessionId, bool isUs, Guid? competitorId, DateTime at)
    {
        // Later pings from the same session reuse this round, so only the first ping creates it.
        var round = rounds.FirstOrDefault(r => r.WatchSessionId == sessionId);
        if (round == null)
        {
            round = new MarkPingRound
            {
                Name = "From Garmin — " + TimeFormat.Short(at),
                WatchSessionId = sessionId,
                FromWatch = true
            };
            rounds.Add(round);
        }

        // For our own ping competitorId is ignored. A new round is still created even when
        // competitorId is null for another boat.
        if (isUs)
        {
            round.OurTime = at;
            return;
        }
        if (competitorId is Guid c) Ping(round, c, at);
    }

    // The newest unshared round that has any times or a watch session.
    public static MarkPingRound? RoundForWatch(List<MarkPingRound> rounds) =>
        rounds.Where(r => r.SharedByCrewId == null &&
                          (r.OurTime != null || r.Entries.Count > 0 ||
                           r.WatchSessionId != null))
            .OrderByDescending(r => r.CreatedAt)
            .FirstOrDefault();

    public static void ClearFromWatch(List<MarkPingRound> rounds, long sessionId, bool isUs, Guid? competitorId)
    {
        var round = rounds.FirstOrDefault(r => r.WatchSessionId == sessionId);
        if (round == null) return;
        // A session with no matching round is ignored, and no round is created.
        if (isUs) round.OurTime = null;
        else if (competitorId is Guid c) ClearEntry(round, c);
    }

    /// <summary>
    /// Assigns a watch session id to a round that has none.
    /// Returns true if anything changed.
    /// </summary>
    public static bool EnsureWatchSessionId(MarkPingRound round)
    {
        if (round.WatchSessionId is not null) return false;
        // Seconds since the Unix epoch in UTC. Rounds assigned in the same second get the same id.
        round.WatchSessionId = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return true;
    }
}
