namespace SyneVan;

/// <summary>
/// A set of GPS pings. Each pass follows one boat from its ping out to where it turned and back to the
/// closest point it reached on the way back.
/// </summary>
public class GpsPingLeg
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>The watch set this leg off.</summary>
    public bool FromWatch { get; set; }

    /// <summary>Set once this leg has been given to the watch.</summary>
    public bool EverSyncedToWatch { get; set; }

    public List<GpsPingPass> Passes { get; set; } = new();
}

public class GpsPingPass
{
    public Guid CompetitorId { get; set; }
    public DateTime PingedAt { get; set; }
    /// <summary>Where the ping was, recorded when it was sent.</summary>
    public double PingLat { get; set; }
    public double PingLon { get; set; }
    /// <summary>Where this pass has got to: heading away from the ping, heading back, or arrived.</summary>
    public GpsPingPhase Phase { get; set; }
    /// <summary>The last usable sample's distance, so the next one is read as a trend.</summary>
    public double? LastDistanceM { get; set; }
    public DateTime? LastSampleAt { get; set; }
    /// <summary>How far past the ping this boat has got on the current run.</summary>
    public double? AwayExtremeM { get; set; }
    /// <summary>Consecutive readings that continue the current trend.</summary>
    public int TrendStreak { get; set; }
    /// <summary>The closest point of the way back; this is the distance the leg reports.</summary>
    public double? ClosestDistanceM { get; set; }
    public DateTime? ClosestAt { get; set; }
    /// <summary>How far past the ping this boat got on the way out, where it turned.</summary>
    public double? FurthestDistanceM { get; set; }
    /// <summary>Where this boat has been, as metres north and east of the pinged position.</summary>
    public double? DepNorthM { get; set; }
    public double? DepEastM { get; set; }
    /// <summary>The best position samples have produced so far, before it is good enough to keep.</summary>
    public double? DepCandNorthM { get; set; }
    public double? DepCandEastM { get; set; }
    /// <summary>The radius of the return ring, scaled from how far out the boat turned.</summary>
    public double? ReturnRadiusM => FurthestDistanceM is { } f ? Math.Max(f * 0.1, 30) : null;
    /// <summary>Steps within this of a turn point don't count as a turn.</summary>
    public double TurnMarginM => FurthestDistanceM is { } f ? Math.Max(f * 0.05, 40) : 40;

    public bool IsResolved => Phase == GpsPingPhase.Arrived;

    /// <summary>How long the pass took, from the ping to the closest point on the way back.</summary>
    public TimeSpan? Elapsed => ClosestAt is { } at ? at - PingedAt : null;
}

public static class GpsPingLegs
{
    /// <summary>
    /// Watch and phone clocks can differ by a little, so ping times within 2 seconds are treated as
    /// the same ping.
    /// </summary>
    private const double PendingMatchToleranceSecs = 2;
    /// <summary>The pass a boat has on this leg, or null.</summary>
    public static GpsPingPass PassFor(GpsPingLeg leg, Guid competitorId)
        => leg.Passes.FirstOrDefault(p => p.CompetitorId == competitorId);

    /// <summary>A fresh ping for this boat, replacing whatever it had on this leg.</summary>
    public static void Ping(GpsPingLeg leg, Guid competitorId, DateTime at, double lat, double lon)
    {
        // At most one pass per boat per leg; the old pass and all its progress go, so the new ping
        // starts from scratch.
        leg.Passes.RemoveAll(p => p.CompetitorId == competitorId);
        leg.Passes.Add(new GpsPingPass { CompetitorId = competitorId, PingedAt = at, PingLat = lat, PingLon = lon });
    }

    /// <summary>Clears this boat's ping from the leg.</summary>
    public static void Clear(GpsPingLeg leg, Guid competitorId) => leg.Passes.RemoveAll(p => p.CompetitorId == competitorId);

    /// <summary>Ends every unresolved pass it can. See GpsPingCalc.TryForceResolve.</summary>
    public static int ForceEnd(GpsPingLeg leg)
    {
        int ended = 0;
        foreach (var pass in leg.Passes)
            if (GpsPingCalc.TryForceResolve(pass)) ended++;
        return ended;
    }

    /// <summary>The newest leg that has passes or has been given to the watch.</summary>
    public static GpsPingLeg LegForWatch(List<GpsPingLeg> legs)
        => legs.Where(l => l.Passes.Count > 0 || l.EverSyncedToWatch)
               .OrderByDescending(l => l.CreatedAt).FirstOrDefault();

    /// <summary>
    /// Marks a leg as one the watch has been given, and reports whether it just became one.
    /// </summary>
    public static bool EnsureSyncedToWatch(GpsPingLeg leg)
    {
        // Returns true only on the first call for a leg, so the caller can act once when a leg
        // first goes to the watch.
        if (leg.EverSyncedToWatch) return false;
        leg.EverSyncedToWatch = true;
        return true;
    }

    /// <summary>Every pass still waiting to finish, across a race's legs.</summary>
    public static IEnumerable<GpsPingPass> Unresolved(IEnumerable<GpsPingLeg> legs)
        => legs.SelectMany(l => l.Passes).Where(p => !p.IsResolved);

    /// <summary>
    /// Applies a finished pass reported by the watch. A pass for the same boat and ping (within the match
    /// tolerance) is finished at the watch's moment if it hasn't finished yet; otherwise, unless the same
    /// result is already held, it is added to the newest watch-made leg the boat has nothing on, or to a
    /// new one.
    /// </summary>
    public static void ApplyWatchPass(List<GpsPingLeg> legs, Guid competitorId, DateTime pingedAt, DateTime backAt, double? closeM)
    {
        // Searches every leg, phone-made ones too, so a watch result finishes the phone's own pass
        // for that ping.
        var awaiting = legs.SelectMany(l => l.Passes).FirstOrDefault(p => p.CompetitorId == competitorId
            && Math.Abs((p.PingedAt - pingedAt).TotalSeconds) <= PendingMatchToleranceSecs);
        if (awaiting != null)
        {
            // An arrived pass keeps what it already has, so a late or repeated watch result never
            // overwrites it.
            if (!awaiting.IsResolved)
            {
                awaiting.ClosestAt = backAt;
                awaiting.ClosestDistanceM = closeM;
                awaiting.Phase = GpsPingPhase.Arrived;
            }
            return;
        }
        // Exact match on both times; with the tolerance check above this catches a resend of the
        // same result landing on a watch-made leg.
        if (legs.Where(l => l.FromWatch).SelectMany(l => l.Passes)
            .Any(p => p.CompetitorId == competitorId && p.PingedAt == pingedAt && p.ClosestAt == backAt))
            return;
        // A boat may have only one pass per leg, so the newest watch-made leg without this boat is
        // taken, and a new leg started when none is free.
        var leg = legs.Where(l => l.FromWatch).OrderByDescending(l => l.CreatedAt)
            .FirstOrDefault(l => PassFor(l, competitorId) == null);
        if (leg == null)
        {
            leg = new GpsPingLeg { Name = "From Garmin — " + TimeFormat.Short(pingedAt), FromWatch = true };
            legs.Add(leg);
        }
        leg.Passes.Add(new GpsPingPass { CompetitorId = competitorId, PingedAt = pingedAt, Phase = GpsPingPhase.Arrived,
            ClosestAt = backAt, ClosestDistanceM = closeM });
    }

    /// <summary>
    /// Adds a ping the watch sent, on the newest watch-made leg the boat has nothing on, or a new one.
    /// Ignores a ping a leg already holds.
    /// </summary>
    public static void ApplyWatchPing(List<GpsPingLeg> legs, Guid competitorId, DateTime pingedAt, double lat, double lon)
    {
        // A ping already held within the tolerance is dropped, so a watch resending the same ping
        // never makes a second pass.
        if (legs.SelectMany(l => l.Passes).Any(p => p.CompetitorId == competitorId
            && Math.Abs((p.PingedAt - pingedAt).TotalSeconds) <= PendingMatchToleranceSecs))
            return;
        var leg = legs.Where(l => l.FromWatch).OrderByDescending(l => l.CreatedAt)
            .FirstOrDefault(l => PassFor(l, competitorId) == null);
        if (leg == null)
        {
            leg = new GpsPingLeg { Name = "From Garmin — " + TimeFormat.Short(pingedAt), FromWatch = true };
            legs.Add(leg);
        }
        leg.Passes.Add(new GpsPingPass { CompetitorId = competitorId, PingedAt = pingedAt, PingLat = lat, PingLon = lon });
    }

    /// <summary>Takes one boat's pass for this ping off every leg, dropping watch-made legs left empty.</summary>
    public static void ClearWatchPass(List<GpsPingLeg> legs, Guid competitorId, DateTime pingedAt)
    {
        // Walks a copy because empty watch-made legs are removed from the list during the loop.
        foreach (var leg in legs.ToList())
        {
            // Phone-made legs stay even when left empty; only watch-made legs that this call just
            // emptied are dropped.
            if (leg.Passes.RemoveAll(p => p.CompetitorId == competitorId
                && Math.Abs((p.PingedAt - pingedAt).TotalSeconds) <= PendingMatchToleranceSecs) > 0
                && leg.FromWatch && leg.Passes.Count == 0)
                legs.Remove(leg);
        }
    }
}
