namespace SyneVan;

/// <summary>
/// One frozen block of a race's ping results, kept in the archive: a mark-ping round or a
/// GPS-ping leg, its name, and its standings as the lines the calendar and results pages show.
/// </summary>
public class ArchivedPingBlock
{
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> Lines { get; set; } = new();
}

/// <summary>
/// Freezes the race's mark pings and GPS pings into archive blocks, with the same gaps and
/// rankings Mark ping and GPS ping show: a "Finish" round ranks every timed boat by corrected
/// time; any other round or leg ranks the timed boats by their corrected gap to us, with our own
/// boat slotted in where the gap turns non-negative. Rounds and legs with nothing timed are left
/// out.
/// </summary>
public static class PingArchive
{
    public const string MarkPingKind = "Mark ping";
    public const string GpsPingKind = "GPS ping";

    public static List<ArchivedPingBlock> Snapshot(WatchSystemConfig config)
    {
        // The boats marked in this race, or the whole fleet when none are, as both ping pages do.
        var all = FileManager.LoadCompetitors();
        var marked = all.Where(c => c.InThisRace).ToList();
        var fleet = marked.Count > 0 ? marked : all;

        var ourType = AppSettings.OurBoatRatingType;
        var ourRating = AppSettings.OurBoatRating;
        var ourStart = config.StartForClass(AppSettings.BoatClass);
        var us = (string.IsNullOrWhiteSpace(AppSettings.BoatName) ? "Us" : AppSettings.BoatName) + " (us)";

        var blocks = new List<ArchivedPingBlock>();

        // Oldest first, the order they were sailed.
        foreach (var round in FileManager.LoadMarkPings().OrderBy(r => r.CreatedAt))
        {
            List<string> lines;
            if (string.Equals(round.Name?.Trim(), "Finish", StringComparison.OrdinalIgnoreCase))
            {
                var results = new List<(string Name, TimeSpan Time)>();
                foreach (var c in fleet)
                {
                    var entry = MarkPingRounds.EntryFor(round, c.Id);
                    if (entry is null) continue;
                    var elapsed = entry.PingedAt - config.StartForClass(c.Class);
                    if (elapsed < TimeSpan.Zero) continue;
                    results.Add((c.Name, HandicapCalc.ComputeCorrected(c.Type, c.Rating, elapsed, config.RaceDistanceNm)));
                }
                if (round.OurTime is { } ours && ours - ourStart >= TimeSpan.Zero)
                    results.Add((us, HandicapCalc.ComputeCorrected(ourType, ourRating, ours - ourStart, config.RaceDistanceNm)));
                lines = results.OrderBy(r => r.Time)
                    .Select((r, i) => $"{i + 1}. {r.Name} {HandicapCalc.FormatTimeSpan(r.Time)}")
                    .ToList();
            }
            else
            {
                var gaps = new List<(string Name, TimeSpan Gap)>();
                if (round.OurTime is { } ours)
                {
                    foreach (var c in fleet)
                    {
                        var entry = MarkPingRounds.EntryFor(round, c.Id);
                        if (entry is null) continue;
                        if (MarkPingCalc.DeltaVsUs(ourType, ourRating, ourStart, ours,
                                c.Type, c.Rating, config.StartForClass(c.Class), entry.PingedAt) is { } gap)
                            gaps.Add((c.Name, gap));
                    }
                }
                lines = RankAgainstUs(gaps, us);
            }
            if (lines.Count == 0) continue;
            blocks.Add(new ArchivedPingBlock
            {
                Kind = MarkPingKind,
                Name = string.IsNullOrWhiteSpace(round.Name) ? "Mark" : round.Name,
                Lines = lines,
            });
        }

        foreach (var leg in FileManager.LoadGpsPingLegs().OrderBy(l => l.CreatedAt))
        {
            var gaps = new List<(string Name, TimeSpan Gap)>();
            foreach (var c in fleet)
            {
                // A boat is timed once its pass is resolved with a closest-approach time.
                var pass = GpsPingLegs.PassFor(leg, c.Id);
                if (pass is not { IsResolved: true, ClosestAt: { } closest }) continue;
                if (MarkPingCalc.DeltaVsUs(ourType, ourRating, ourStart, closest,
                        c.Type, c.Rating, config.StartForClass(c.Class), pass.PingedAt) is { } gap)
                    gaps.Add((c.Name, gap));
            }
            var lines = RankAgainstUs(gaps, us);
            if (lines.Count == 0) continue;
            blocks.Add(new ArchivedPingBlock
            {
                Kind = GpsPingKind,
                Name = string.IsNullOrWhiteSpace(leg.Name) ? "Leg" : leg.Name,
                Lines = lines,
            });
        }

        return blocks;
    }

    // "1. Rival −01:05", "2. Us (us)", "3. Other +00:40": most negative gap (furthest ahead of us)
    // first, our line before the first boat we beat or tie, and nothing at all when no boat is timed.
    static List<string> RankAgainstUs(List<(string Name, TimeSpan Gap)> gaps, string us)
    {
        var lines = new List<string>();
        if (gaps.Count == 0) return lines;
        var ordered = gaps.OrderBy(g => g.Gap).ToList();
        var ourIndex = ordered.FindIndex(g => g.Gap >= TimeSpan.Zero);
        if (ourIndex < 0) ourIndex = ordered.Count;
        var position = 1;
        for (var i = 0; i <= ordered.Count; i++)
        {
            if (i == ourIndex) lines.Add($"{position++}. {us}");
            if (i < ordered.Count) lines.Add($"{position++}. {ordered[i].Name} {GapText(ordered[i].Gap)}");
        }
        return lines;
    }

    // Signed as the ping pages show it: "+" when we lead them, "−" when they lead us.
    static string GapText(TimeSpan gap) =>
        gap == TimeSpan.Zero
            ? "level"
            : (gap > TimeSpan.Zero ? "+" : "−") + HandicapCalc.FormatTimeSpan(gap < TimeSpan.Zero ? -gap : gap);
}
