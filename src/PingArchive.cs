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

        var blocks = new List<ArchivedPingBlock>();

        // Oldest first, the order they were sailed; standings built as Mark ping builds them.
        foreach (var round in FileManager.LoadMarkPings().OrderBy(r => r.CreatedAt))
        {
            var gaps = new List<MarkPingPage.BoatRow>();
            if (round.OurTime is { } ours)
            {
                foreach (var c in fleet)
                {
                    var entry = MarkPingRounds.EntryFor(round, c.Id);
                    if (entry is null) continue;
                    gaps.Add(new MarkPingPage.BoatRow { Name = c.Name, Delta = MarkPingCalc.DeltaVsUs(ourType, ourRating, ourStart, ours,
                        c.Type, c.Rating, config.StartForClass(c.Class), entry.PingedAt) });
                }
            }
            var lines = Lines(MarkPingPage.IsFinishRound(round)
                ? MarkPingPage.BuildFinishResults(round, fleet, config, ourType, ourRating, ourStart)
                : MarkPingPage.BuildStandings(gaps));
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
            var gaps = new List<MarkPingPage.BoatRow>();
            foreach (var c in fleet)
            {
                // A boat is timed once its pass is resolved with a closest-approach time.
                var pass = GpsPingLegs.PassFor(leg, c.Id);
                if (pass is not { IsResolved: true, ClosestAt: { } closest }) continue;
                gaps.Add(new MarkPingPage.BoatRow { Name = c.Name, Delta = MarkPingCalc.DeltaVsUs(ourType, ourRating, ourStart, closest,
                    c.Type, c.Rating, config.StartForClass(c.Class), pass.PingedAt) });
            }
            var lines = Lines(MarkPingPage.BuildStandings(gaps));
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

    // "1. Rival −01:05", "2. Us (us)", "3. Other +00:40": a standings row and its gap or time on one line.
    static List<string> Lines(List<MarkPingPage.StandingRow> rows) =>
        rows.Select(r => r.DeltaText.Length > 0 ? $"{r.Text} {r.DeltaText}" : r.Text).ToList();
}
