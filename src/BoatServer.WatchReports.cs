using System.Text.Json;

namespace SyneVan;

// What a watch report changes on this boat: a crew member's availability, the start's
// postponement, and the GPS and mark pings mirrored from the wrist.
public static partial class BoatServer
{
    /// <summary>
    /// Marks a crew member available or not on this race, on their race-crew row (or, when they
    /// aren't on the race crew, on their crew directory row), and sends the watches the change.
    /// </summary>
    private static void SetCrewAvailability(Guid crewId, bool available)
    {
        lock (WriteGate)
        {
            var raceCrew = FileManager.LoadRaceCrew();
            if (raceCrew.FirstOrDefault(c => c.Id == crewId) is { } onRace)
            {
                if (onRace.IsAvailable == available) return;
                onRace.IsAvailable = available;
                FileManager.SaveRaceCrew(raceCrew);
            }
            else
            {
                var all = FileManager.LoadAllKnownCrew();
                if (all.FirstOrDefault(c => c.Id == crewId) is not { } known || known.IsAvailable == available) return;
                known.IsAvailable = available;
                FileManager.SaveAllKnownCrew(all);
            }
        }
        WatchSyncBridge.PushFromDiskAsync();
    }

    /// <summary>The start's postponement as the watch now has it, in whole minutes (never below 0), sent on to the watches.</summary>
    private static void SetStartPostponement(int minutes)
    {
        var config = WatchSystemConfig.LoadFromPreferences();
        int wanted = Math.Max(0, minutes);
        if (config.StartPostponementMinutes == wanted) return;
        config.StartPostponementMinutes = wanted;
        WatchSystemConfig.SaveToPreferences(config, noteChange: true);
        WatchSyncBridge.PushFromDiskAsync();
    }

    /// <summary>
    /// The race a race report was made in ("fromRace") and how long ago the watch acted ("ago",
    /// whole seconds). Either is null when the report doesn't carry it.
    /// </summary>
    private static (int? raceNo, TimeSpan? ago) WatchRaceStamp(JsonElement root)
    {
        int? raceNo = root.TryGetProperty("fromRace", out var fr) && fr.ValueKind == JsonValueKind.Number
                      && fr.TryGetInt32(out int no) ? no : null;
        TimeSpan? ago = root.TryGetProperty("ago", out var a) && a.ValueKind == JsonValueKind.Number
                        && a.TryGetInt32(out int seconds) && seconds >= 0 ? TimeSpan.FromSeconds(seconds) : null;
        return (raceNo, ago);
    }

    /// <summary>The wrist's all-clear for a GPS ping: that boat's pass for the ping is taken off.</summary>
    private static bool ApplyGpsPingClear(string boatName, long pingEpoch)
    {
        var boat = CompetitorNamed(boatName);
        if (boat == null) return false;

        var pingAt = DateTimeOffset.FromUnixTimeSeconds(pingEpoch).LocalDateTime;
        var legs = FileManager.LoadGpsPingLegs();
        GpsPingLegs.ClearWatchPass(legs, boat.Id, pingAt);
        FileManager.SaveGpsPingLegs(legs);
        return true;
    }

    /// <summary>A mark ping taken back on the wrist: ours, or another boat's, off that session's round.</summary>
    private static bool ApplyMarkPingClear(long session, bool isUs, string boatName)
    {
        Guid? competitor = null;
        if (!isUs)
        {
            if (CompetitorNamed(boatName) is not { } boat) return false;
            competitor = boat.Id;
        }
        var rounds = FileManager.LoadMarkPings();
        MarkPingRounds.ClearFromWatch(rounds, session, isUs, competitor);
        FileManager.SaveMarkPings(rounds);
        return true;
    }

    /// <summary>A mark ping from the wrist: ours, or another boat's, at <paramref name="markAtMs"/> (unix milliseconds).</summary>
    private static bool ApplyMarkPingReport(long session, bool isUs, string boatName, long markAtMs)
    {
        Guid? competitor = null;
        if (!isUs)
        {
            if (CompetitorNamed(boatName) is not { } boat) return false;
            competitor = boat.Id;
        }
        var at = DateTimeOffset.FromUnixTimeMilliseconds(markAtMs).LocalDateTime;
        var rounds = FileManager.LoadMarkPings();
        MarkPingRounds.ApplyWatchPing(rounds, session, isUs, competitor, at);
        FileManager.SaveMarkPings(rounds);
        return true;
    }

    /// <summary>The first competitor with this name, ignoring case; null for a blank or unknown name.</summary>
    private static Competitor? CompetitorNamed(string boatName)
    {
        if (string.IsNullOrWhiteSpace(boatName)) return null;
        return FileManager.LoadCompetitors()
            .FirstOrDefault(c => string.Equals(c.Name, boatName, StringComparison.OrdinalIgnoreCase));
    }
}
