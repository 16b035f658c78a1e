using System;

namespace SyneVan;

/// <summary>
/// Whether what arrived from the host phone is less advanced than what this phone
/// already ran — so a phone that came in late does not rewind its own race.
/// </summary>
/// <remarks>
/// A phone on race 6 could otherwise be handed a setup message the host published when it
/// was on race 5, and overwrite its own race 6 with race 5. Where the two disagree, the
/// locally held race state wins.
/// </remarks>
internal static class RaceStateAhead
{
    /// <summary>
    /// Shared by every caller and not guarded by a lock; only one pending note is held, and a later
    /// hold replaces an unread one.
    /// </summary>
    private static string _note;

    /// <summary>
    /// The note for the most recent hold, null when there was none. One-shot: reading it
    /// clears it, so the next message that keeps something back carries its own.
    /// </summary>
    internal static string TakeNote()
    {
        var n = _note;
        _note = null;
        return n;
    }

    /// <summary>
    /// Records the note the next setup message should show, so a phone that kept its own
    /// values learns why it did not get the new ones.
    /// </summary>
    internal static void NoteKept(string note) => _note = note;

    /// <summary>
    /// True when accepting <paramref name="incoming"/> would throw away a later race run
    /// locally — a higher race count of the same event, or the same race ended here while
    /// the publisher still reads it as running.
    /// </summary>
    internal static bool LocalIsAhead(WatchSystemConfig local, WatchSystemConfig incoming, out string note)
    {
        // Empty rather than null on every false path, so callers can use the note without a null
        // check.
        note = "";
        // Without a start on both sides there is no race to rewind, so nothing is held back.
        if (!local.HasRaceStart || !incoming.HasRaceStart) return false;

        // Without the same race name these are different events whose numbering merely
        // collides — and that must not block.
        if (!SameEvent(local, incoming)) return false;

        // Race counts are compared only when both sides are regattas; a mixed pair falls through
        // to the race id check below.
        if (CourseTypes.IsRegatta(local.CourseType) && CourseTypes.IsRegatta(incoming.CourseType))
        {
            // Counts below 1 are read as race 1, so an unset 0 on one side ties with race 1 on the
            // other instead of looking behind it.
            int mine = Math.Max(1, local.RegattaRaceNumber), theirs = Math.Max(1, incoming.RegattaRaceNumber);
            if (mine > theirs)
            {
                note = $"This phone is on race {mine} and the host phone is still on race {theirs}, so this phone kept its own " +
                       "race until the host phone catches up.";
                return true;
            }
            // One ended here and not yet over there: the publisher is behind on which race
            // is current and would reopen it. Not blocked when the host has it ended and we
            // have not — that is the host catching up.
            if (mine == theirs && local.RaceEndedAt.HasValue && !incoming.RaceEndedAt.HasValue)
            {
                note = $"Race {mine} has been ended on this phone and not yet on the host phone, so this phone kept it ended.";
                return true;
            }
            return false;
        }

        // Single-race courses carry no race count; the race id is what tells one race from
        // the next.
        if (local.RaceId != Guid.Empty && local.RaceId == incoming.RaceId
            && local.RaceEndedAt.HasValue && !incoming.RaceEndedAt.HasValue)
        {
            note = "This race has been ended on this phone and not yet on the host phone, so this phone kept it ended.";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Loads the local race state over the incoming values, keeping every other incoming
    /// setting — which the publishing phone legitimately owns.
    /// </summary>
    internal static void KeepLocal(WatchSystemConfig local, WatchSystemConfig incoming)
    {
        // Only the race position and its timing are overwritten; the incoming course, name and
        // other settings stay as sent.
        incoming.RaceId = local.RaceId;
        incoming.RegattaRaceNumber = local.RegattaRaceNumber;
        incoming.RaceEndedAt = local.RaceEndedAt;
        incoming.RaceDate = local.RaceDate;
        incoming.StartTime = local.StartTime;
        incoming.StartPostponementMinutes = local.StartPostponementMinutes;
    }

    /// <summary>
    /// An empty or blank name never matches, not even another blank name, so two unnamed setups are
    /// always treated as different events; the names are compared trimmed and ignoring case.
    /// </summary>
    private static bool SameEvent(WatchSystemConfig a, WatchSystemConfig b)
        => string.Equals((a.RaceName ?? "").Trim(), (b.RaceName ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
           && (a.RaceName ?? "").Trim().Length > 0;
}
