using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace SyneVan;

// A period during which a crew member signed out sick during a shift.
public class SeasickSpell
{
    public Guid   Id          { get; set; } = Guid.NewGuid();
    public Guid   CrewId      { get; set; }
    public string CrewName    { get; set; } = "";
    public DateTime StartedAt { get; set; }
    /// <summary>
    /// JsonIgnore on IsOpen keeps EndedAt as the only serialized sign of an open spell.
    /// </summary>
    public DateTime? EndedAt  { get; set; }               // null = still at it (open)

    // An open spell still overlaps everything from its start forward.
    [JsonIgnore] public bool IsOpen => EndedAt == null;

    // Closed-or-open overlap with a time range — hours out crossing any part of
    // the range (start early, end late, or out for the whole of it).
    public bool Overlaps(DateTime start, DateTime end)
        => StartedAt < end && (EndedAt == null || EndedAt > start);

    // The length of the spell — `now` stands in for the end of an open spell,
    // without writing anything back.
    public TimeSpan Duration(DateTime now)
    {
        var end = EndedAt ?? now;
        // An end at or before the start, such as a clock set back, gives zero rather than a
        // negative length.
        return end > StartedAt ? end - StartedAt : TimeSpan.Zero;
    }
}

// Static helpers that answer questions about a log of spells.
public static class SeasickLog
{
    /// <summary>
    /// Takes the last match, so if a member has several open spells, the most recently appended one
    /// is returned. Returns null when none is open.
    /// </summary>
    public static SeasickSpell OpenFor(IEnumerable<SeasickSpell> log, Guid crewId)
        => log.LastOrDefault(s => s.IsOpen && s.CrewId == crewId);

    /// <summary>
    /// Reverse puts the most recently appended open spells first, since the log is kept in append
    /// order.
    /// </summary>
    public static List<SeasickSpell> OpenSpells(IEnumerable<SeasickSpell> log)
        => log.Where(s => s.IsOpen).Reverse().ToList();

    // An open spell counts as out from its start forward.
    public static bool IsOutDuring(IEnumerable<SeasickSpell> log, Guid crewId,
                                   DateTime start, DateTime end)
        => log != null && log.Any(s => s.CrewId == crewId && s.Overlaps(start, end));

    // Closes every open spell of the crew member at `now`, never before its start.
    public static void CloseOpen(IEnumerable<SeasickSpell> log, Guid crewId, DateTime now)
    {
        // Open spells are set to end at now, or at their own start if now is earlier, so Duration
        // never sees an end before the start. Spells already closed are left untouched.
        foreach (var s in log.Where(s => s.IsOpen && s.CrewId == crewId))
            s.EndedAt = now > s.StartedAt ? now : s.StartedAt;
    }
}
