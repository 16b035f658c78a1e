using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using Microsoft.Maui.Storage;

namespace SyneVan;

/// <summary>
/// A snapshot of this device's own mark-ping rounds, sent to other devices. Each received round is keyed on the sender and the round's id. A round received again replaces the earlier copy and is never duplicated. Rounds that arrived from another crew are not sent on.
/// </summary>
internal static class SharedTiming
{
    internal const int MaxRounds = 20;
    internal const int MaxPingsPerRound = 200;
    private const int MaxNameChars = 80;
    /// <summary>Local times as invariant text, to the millisecond.</summary>
    private const string TimeFormat = "yyyy-MM-ddTHH:mm:ss.fff";

    internal sealed class Snapshot
    {
        /// <summary>Unix seconds at build.</summary>
        [JsonPropertyName("at")] public long At { get; set; }
        [JsonPropertyName("rounds")] public List<RoundDto> Rounds { get; set; } = new();
    }

    internal sealed class RoundDto
    {
        /// <summary>The round's own identity. Together with the sender's, it is the key the receiving device dedupes on.</summary>
        [JsonPropertyName("id")] public Guid Id { get; set; }
        [JsonPropertyName("created")] public string Created { get; set; }
        [JsonPropertyName("our")] public string Our { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("pings")] public List<PingDto> Pings { get; set; } = new();
    }

    internal sealed class PingDto
    {
        /// <summary>The competitor's identity.</summary>
        [JsonPropertyName("c")] public Guid Competitor { get; set; }
        [JsonPropertyName("at")] public string At { get; set; } = "";
    }

    /// <summary>The rounds worth sending: the device's own newest rounds with at least one time, up to the cap, oldest first. Null when there are none.</summary>
    internal static string Build(IEnumerable<MarkPingRound> rounds, long nowSeconds)
    {
        var snapshot = new Snapshot { At = nowSeconds };
        // Rounds received from another crew carry SharedByCrewId and are left out, so they are
        // never relayed. Rounds with no own time and no pings are not sent.
        foreach (var round in rounds.Where(r => !r.SharedByCrewId.HasValue && (r.OurTime.HasValue || r.Entries.Count > 0)).OrderByDescending(r => r.CreatedAt).Take(MaxRounds).OrderBy(r => r.CreatedAt))
            snapshot.Rounds.Add(new RoundDto
            {
                Id = round.Id,
                Name = Clip(round.Name),
                Created = round.CreatedAt.ToString(TimeFormat, CultureInfo.InvariantCulture),
                Our = round.OurTime?.ToString(TimeFormat, CultureInfo.InvariantCulture),
                Pings = round.Entries.Take(MaxPingsPerRound).Select(e => new PingDto { Competitor = e.CompetitorId, At = e.PingedAt.ToString(TimeFormat, CultureInfo.InvariantCulture) }).ToList()
            });
        // Returning null rather than an empty snapshot lets the caller skip sending altogether.
        return snapshot.Rounds.Count > 0 ? System.Text.Json.JsonSerializer.Serialize(snapshot) : null;
    }

    /// <summary>Null when the bytes parse as nothing a crew would have sent.</summary>
    internal static Snapshot Read(byte[] json)
    {
        // Only malformed JSON is caught; a literal null document also yields null.
        try { return System.Text.Json.JsonSerializer.Deserialize<Snapshot>(json); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>Applies a snapshot from <paramref name="sender"/>, using the name this crew has recorded for that sender. Each round is keyed on (sender, round id) and its pings are replaced whole. Pings for unknown boats are dropped. Returns the count applied.</summary>
    internal static int Apply(List<MarkPingRound> rounds, Guid sender, string senderName, Snapshot snapshot, Func<Guid, bool> knownBoat)
    {
        int applied = 0;
        foreach (var dto in snapshot.Rounds.Take(MaxRounds))
        {
            if (dto.Id == Guid.Empty) continue; // a round without an identity has nothing to dedupe on
            // Lookup is on (sender, round id), so a round sent again updates the earlier copy
            // instead of adding a second one.
            var round = rounds.FirstOrDefault(r => r.SharedByCrewId == sender && r.SharedRoundId == dto.Id);
            if (round == null)
            {
                // A new round keeps the sender's creation time; an unreadable time falls back to
                // the local clock.
                round = new MarkPingRound { SharedByCrewId = sender, SharedRoundId = dto.Id, CreatedAt = ReadTime(dto.Created) ?? DateTime.Now };
                rounds.Add(round);
            }
            var tag = string.IsNullOrWhiteSpace(dto.Name) ? "" : " — " + Clip(dto.Name);
            // The name is rebuilt from this crew's record of the sender, not from the snapshot,
            // e.g. "From Skye — Windward".
            round.Name = "From " + Clip(string.IsNullOrWhiteSpace(senderName) ? "crew" : senderName) + tag;
            round.OurTime = ReadTime(dto.Our);
            // Pings are replaced whole, so a ping the sender removed disappears here too.
            round.Entries = new List<MarkPingEntry>();
            foreach (var p in dto.Pings.Take(MaxPingsPerRound))
                if (p.Competitor != Guid.Empty && knownBoat(p.Competitor) && ReadTime(p.At) is { } t)
                    MarkPingRounds.Ping(round, p.Competitor, t);
            applied++;
        }
        return applied;
    }

    /// <summary>
    /// Parsing demands the exact format Build writes; any other text, null included, reads as no
    /// time.
    /// </summary>
    private static DateTime? ReadTime(string s) =>
        DateTime.TryParseExact(s, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : null;

    private static string Clip(string s)
    {
        s = (s ?? "").Trim();
        // Clips to 80 characters after trimming, so a 100-character name keeps its first 80.
        return s.Length <= MaxNameChars ? s : s[..MaxNameChars];
    }

    // ---- per local boat, the newest snapshot time applied from each sender, so an older snapshot is not replayed over a newer one.

    private static string MarkKey(Guid boat) => $"SharedTimingApplied::{boat}";

    internal static bool TakeIfNew(Guid boat, Guid sender, long at)
    {
        var marks = ReadMarks(boat);
        var id = sender.ToString("D");
        // A snapshot time equal to the last applied one is also refused, so the same snapshot is
        // never applied twice.
        if (marks.TryGetValue(id, out var last) && at <= last) return false;
        marks[id] = at;
        // Failing to persist still reports the snapshot as new; the mark then lasts only for this
        // call.
        try { Preferences.Set(MarkKey(boat), System.Text.Json.JsonSerializer.Serialize(marks)); } catch { }
        return true;
    }

    /// <summary>The highest snapshot time applied per sender to this boat's mark rounds.</summary>
    private static Dictionary<string, long> ReadMarks(Guid boat)
    {
        // Missing or unreadable stored marks count as none, so every sender's next snapshot is
        // accepted.
        try { return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, long>>(Preferences.Get(MarkKey(boat), "{}")) ?? new(); }
        catch { return new(); }
    }
}
