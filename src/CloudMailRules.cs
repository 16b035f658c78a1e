using System.Text.Json.Nodes;

namespace SyneVan;

/// <summary>
/// The pure part of <see cref="CloudMail"/>: the keep-time rules and the suggestions-kept
/// filtering, with no device and no service behind them, so they are testable as what they are
/// rather than only through what was saved on the phone.
/// </summary>
internal static class CloudMailRules
{
    /// <summary>How long what a phone notes for the boat is kept.</summary>
    internal static readonly TimeSpan EventKeep = TimeSpan.FromDays(30);

    /// <summary>Whether something noted at <paramref name="at"/> is still within <see cref="EventKeep"/> of <paramref name="now"/>.</summary>
    internal static bool StillKept(long at, long now) => at > 0 && now - at < (long)EventKeep.TotalSeconds;

    /// <summary>
    /// Keeps a letter's suggestions when they are newer than what was already applied, and says how
    /// new is the newest one kept. A suggestion with no timestamp is kept only while nothing has
    /// been applied yet.
    /// </summary>
    internal static long KeepNewSuggestions(JsonObject mail, long appliedUpTo)
    {
        // Rewrites the letter in place: after this its suggestions hold only the kept ones.
        if (mail["suggest"] is not JsonArray list) return 0;
        var kept = new JsonArray();
        long newest = 0;
        foreach (var node in list)
        {
            if (node is not JsonObject o) continue;
            var at = o["at"] is JsonValue v && v.TryGetValue<long>(out var a) ? a : 0;
            // Example: with 1700000000 applied, one at 1700000000 is dropped and one at 1700000500
            // kept. An untimed one passes only while the mark is 0.
            if (at > 0 ? at <= appliedUpTo : appliedUpTo != 0) continue;
            // Cloned because a node cannot belong to two arrays at once.
            kept.Add(o.DeepClone());
            if (at > newest) newest = at;
        }
        mail["suggest"] = kept;
        // Zero when nothing timed was kept, and the caller then leaves the mark unchanged.
        return newest;
    }
}
