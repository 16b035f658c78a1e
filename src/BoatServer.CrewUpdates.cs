using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace SyneVan;

public static partial class BoatServer
{
    /// <summary>Apply the mark pings from a boat, stamping them with the boat's id.</summary>
    internal static LanSealServer.Reply ApplyTiming(Guid crewId, byte[] request)
    {
        var timing = SharedTiming.Read(request);
        if (timing == null || timing.Rounds.Count == 0)
            return LanSealServer.Reply.Refused(400, "That timing wasn't readable.");

        var crew = FileManager.LoadAllKnownCrew()
            .FirstOrDefault(c => c.Id == crewId);
        if (crew == null)
            return LanSealServer.Reply.Refused(404,
                "That crew member isn't on this boat any more.");

        Guid boat = AppSettings.BoatId ?? Guid.Empty;

        // Only a positive At takes part in duplicate detection. A timing with At of zero or less
        // skips TakeIfNew and is applied every time it arrives. A repeat is answered with the same
        // Ok as a first delivery, so the sender stops resending.
        if (timing.At > 0 && !SharedTiming.TakeIfNew(boat, crewId, timing.At))
            return LanSealServer.Reply.Ok(OkBody, 1024);

        var knownBoats = FileManager.LoadCompetitors()
            .Select(c => c.Id).ToHashSet();

        var pings = FileManager.LoadMarkPings();
        // Apply reports how many pings it changed, and the file is written only when that count is
        // above zero. A boat id outside knownBoats is judged by the predicate passed in here.
        if (SharedTiming.Apply(pings, crewId, crew.DisplayName, timing,
                knownBoats.Contains) > 0)
            FileManager.SaveMarkPings(pings);

        // A subscriber that throws must not turn pings that were already saved into an error
        // reply, so anything it raises is swallowed.
        try { WatchReportApplied?.Invoke(); } catch { }

        return LanSealServer.Reply.Ok(OkBody, 1024);
    }

    /// <summary>
    /// Take a leaving batch's mail as one write: a claim and a changed profile first,
    /// the suggestions it carried, then the timing, the lists and the watch systems.
    /// One report comes back rather than one per file that happened to move.
    /// </summary>
    internal static string ApplyMail(Guid crewId, JsonObject mail,
        ISet<string> standardCodes)
    {
        var applied = new List<string>();

        // One gate covers every part, so a mail lands as one write against other writers. C# locks
        // are re-entrant, which lets the Apply calls below take WriteGate again on this thread
        // without deadlocking. The order of the blocks is the order promised in the summary.
        lock (WriteGate)
        {
            if (mail["claim"] is JsonObject claim
                && ApplyClaim(crewId, Encoding.UTF8.GetBytes(claim.ToJsonString())).Status == 200)
                applied.Add("claim");

            // Deserialised here rather than carried as bytes.
            if (mail["profile"] is JsonObject profile)
            {
                ProfileDetails? details;
                try { details = JsonSerializer.Deserialize<ProfileDetails>(profile); }
                catch (JsonException) { details = null; }
                // Only what ProfileDetails can hold survives the round trip, and
                // WithoutPassportSet is applied before the bytes are rebuilt. An unreadable
                // profile counts as not applied rather than failing the whole mail.
                if (details != null && ApplyProfile(crewId,
                        JsonSerializer.SerializeToUtf8Bytes(details.WithoutPassportSet())).Status == 200)
                    applied.Add("details");
            }

            if (mail["suggest"] is JsonArray suggest)
            {
                int added = 0;
                // At most MaxMailSuggestions entries are tried. Entries that are not objects, or
                // are refused, are passed over without stopping the rest.
                foreach (var node in suggest.Take(MaxMailSuggestions))
                    if (node is JsonObject one && ApplySuggestContact(crewId,
                        Encoding.UTF8.GetBytes(one.ToJsonString())).Status == 200) added++;
                // Worked example: one success reads "1 suggested contact" and three read "3
                // suggested contacts". None adds nothing.
                if (added > 0) applied.Add($"{added} suggested contact{(added == 1 ? "" : "s")}");
            }

            if (mail["timing"] is JsonObject timing
                && ApplyTiming(crewId, Encoding.UTF8.GetBytes(timing.ToJsonString())).Status == 200)
                applied.Add("mark timings");

            if (mail["lists"] is JsonObject lists
                && ChecklistSync.ApplyFromCrew(crewId,
                    Encoding.UTF8.GetBytes(lists.ToJsonString())).Status == 200)
                applied.Add("snags, jobs and helm log");

            if (mail["systems"] is JsonObject systems
                && ApplyShareSystems(crewId, Encoding.UTF8.GetBytes(systems.ToJsonString()),
                    standardCodes).Status == 200)
                applied.Add("watch systems");
        }

        // When nothing was applied, the result is an empty string.
        return string.Join(", ", applied);
    }

    /// <summary>
    /// Raised when a member's own edits arrive, so this phone redraws what depends on them.
    /// </summary>
    public static event Action? CrewProfileApplied;

    /// <summary>
    /// A crew member handed over a contact they carry. Ignored when it restates someone
    /// already on the boat, and keyed by who handed it over, so a person resending is
    /// restating their own suggestion rather than nominating a stranger a second time.
    /// </summary>
    internal static LanSealServer.Reply ApplySuggestContact(Guid crewId, byte[] request)
    {
        SuggestContactDto? c;
        try { c = JsonSerializer.Deserialize<SuggestContactDto>(request); }
        catch { return LanSealServer.Reply.Refused(400, "That suggestion wasn't readable."); }
        if (c == null || string.IsNullOrWhiteSpace(c.Name))
            return LanSealServer.Reply.Refused(400, "That suggestion was missing something.");

        var allCrew = FileManager.LoadAllKnownCrew();
        var crew = allCrew.FirstOrDefault(m => m.Id == crewId);
        if (crew == null)
            return LanSealServer.Reply.Refused(404, "That crew member isn't on this boat any more.");

        string name = c.Name.Trim(), surname = (c.Surname ?? "").Trim();
        // Matching trims both sides and ignores case, so " ann " with "SMITH" matches a member
        // stored as "Ann" "Smith". A null surname on either side compares as empty.
        if (allCrew.Any(m =>
                string.Equals((m.Name ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase)
                && string.Equals((m.Surname ?? "").Trim(), surname, StringComparison.OrdinalIgnoreCase)))
            return LanSealServer.Reply.Ok(OkBody, 1024);   // already a member: nothing to decide, and nothing to fail over

        var suggestions = FileManager.LoadSuggestedContacts();
        // The key includes who suggested it. The same name from two members is kept as two
        // suggestions, and the same member resending overwrites their own.
        var existing = suggestions.FirstOrDefault(s =>
            s.SuggestedByCrewId == crewId
            && string.Equals(s.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)
            && string.Equals(s.Surname.Trim(), surname, StringComparison.OrdinalIgnoreCase));

        if (existing != null)
        {
            // A resend replaces every detail, so a field left out now clears what was sent before.
            existing.Phone = (c.Phone ?? "").Trim();
            existing.Email = (c.Email ?? "").Trim();
            existing.Notes = (c.Notes ?? "").Trim();
            existing.SuggestedByName = crew.DisplayName;
            existing.SuggestedAt = DateTime.Now;
        }
        else
        {
            suggestions.Add(new SuggestedContact
            {
                Name = name, Surname = surname,
                Phone = (c.Phone ?? "").Trim(),
                Email = (c.Email ?? "").Trim(),
                Notes = (c.Notes ?? "").Trim(),
                SuggestedByCrewId = crewId, SuggestedByName = crew.DisplayName,
                SuggestedAt = DateTime.Now
            });
        }
        // This is reached only on a new or restated suggestion. The early Ok for existing members
        // never writes.
        FileManager.SaveSuggestedContacts(suggestions);
        try { CrewContactSuggested?.Invoke(); } catch { }
        return LanSealServer.Reply.Ok(OkBody, 1024);
    }

    public static event Action? CrewContactSuggested;

    /// <summary>
    /// Applies a crew member's shared watch systems, honouring the no-overwrite rule of
    /// <see cref="ApplyShareSystems"/>: a matching code already held by someone else
    /// (the skipper, or an earlier paste) is never replaced.
    /// </summary>
    private static async Task<LanSealServer.Reply> ApplySharedSystemsAsync(Guid crewId, byte[] request)
    {
        // This is fetched before the gate is taken, so the await never happens while WriteGate is
        // held. A lock cannot span an await.
        var standardCodes = await WatchSystems.StandardCodesAsync();

        ShareSystemsResult result;
        // Two share submissions can race each other here on two worker threads. Both
        // read the list, then both write; a read-modify-write of one file taken unlocked
        // is how one addition vanished behind another's.
        lock (WriteGate)
            result = ApplyShareSystems(crewId, request, standardCodes);
        if (result.Status != 200)
            return LanSealServer.Reply.Refused(result.Status, result.Message);

        // The body is built by hand. It carries only integers, so nothing in it needs escaping.
        string body = "{\"ok\":true,\"added\":" + result.Added +
            ",\"updated\":" + result.Updated +
            ",\"skipped\":" + result.Skipped +
            ",\"removed\":" + result.Removed + "}";
        return LanSealServer.Reply.Ok(Encoding.UTF8.GetBytes(body), 1024);
    }

    /// <summary>
    /// A crew member's watch systems arriving at their boat. Each definition is
    /// re-sanitised, stamped with the sender as its author, and offered to the merge so the
    /// existing rules still hold: built-in codes can't be shadowed, and another person's
    /// definition under the same code is counted as skipped rather than clobbered.
    ///
    /// Removals are accepted only for systems this person themselves shared.
    /// </summary>
    public static ShareSystemsResult ApplyShareSystems(Guid crewId, byte[] request,
        ISet<string> standardCodes)
    {
        ShareSystemsDto? dto;
        try { dto = JsonSerializer.Deserialize<ShareSystemsDto>(request, ShareReadOptions); }
        catch { return RefusedShare(400, "Those watch systems weren't readable."); }
        if (dto == null || (dto.Systems == null && dto.Remove == null))
            return RefusedShare(400, "Those watch systems were missing something.");

        var crew = FileManager.LoadAllKnownCrew().FirstOrDefault(m => m.Id == crewId);
        if (crew == null)
            return RefusedShare(404, "That crew member isn't on this boat any more.");

        var customSystems = FileManager.LoadCustomSystems();

        int added = 0, updated = 0, skipped = 0, removed = 0;

        // Removals run first, so a system a crew member tidied away and then changed
        // settles as the change rather than as an addition that cancels it.
        foreach (var pattern in (dto.Remove ?? new List<string>()).Take(AcceptTroubleAfter))
        {
            string wanted = (pattern ?? "").Trim();
            if (wanted.Length == 0) continue;

            // Only their own shares.
            removed += customSystems.RemoveAll(p =>
                string.Equals(p.Code, wanted, StringComparison.OrdinalIgnoreCase)
                && p.CreatedByCrewId == crewId);
        }

        foreach (var raw in (dto.Systems ?? new List<WatchSystemDefinition>()).Take(AcceptTroubleAfter))
        {
            var incoming = SanitiseSharedSystem(raw, crewId, crew.DisplayName);
            // The built-in check uses whatever comparer standardCodes was built with, while the
            // custom match below ignores case.
            if (incoming == null || standardCodes.Contains(incoming.Code))
            {
                skipped++;
                continue;
            }

            // A built-in code is already refused above, so a match here is a
            // custom definition.
            int existing = customSystems.FindIndex(p =>
                string.Equals(p.Code, incoming.Code, StringComparison.OrdinalIgnoreCase));
            if (existing < 0)
            {
                customSystems.Add(incoming);
                added++;
            }
            else if (!customSystems[existing].SameAuthorAs(incoming))
            {
                // Someone else's (or the skipper's) definition: keep it, name clash and all.
                skipped++;
            }
            else if (JsonSerializer.Serialize(customSystems[existing])
                     != JsonSerializer.Serialize(incoming))
            {
                customSystems[existing] = incoming;
                updated++;
            }
        }

        // Skips alone never write the file, change the status line or raise the event.
        if (added + updated + removed > 0)
        {
            FileManager.StoreBoatCustomSystems(customSystems);
            int changed = added + updated;
            var parts = new List<string>();
            if (changed > 0) parts.Add($"shared {changed} watch system{(changed == 1 ? "" : "s")}");
            if (removed > 0) parts.Add($"removed {removed} of theirs");
            // Worked example: two added, one updated and one removed reads "<name> shared 3 watch
            // systems and removed 1 of theirs".
            AppSettings.LastCrewProfileUpdate = crew.DisplayName + " " + string.Join(" and ", parts);
            AppSettings.LastCrewProfileUpdateAt = DateTime.Now;
            try { CrewProfileApplied?.Invoke(); } catch { }
        }

        return new ShareSystemsResult
        { Status = 200, Added = added, Updated = updated, Skipped = skipped, Removed = removed };
    }

    private static ShareSystemsResult RefusedShare(int status, string message) => new()
    { Status = status, Message = message };

    /// <summary>
    /// Validates a shared definition against the same rules the editor enforces, and pins
    /// its authorship to the crew member that actually carried it. Returns null when the
    /// payload is malformed, so the caller can count it as skipped rather than half-accepting it.
    /// </summary>
    private static WatchSystemDefinition? SanitiseSharedSystem(
        WatchSystemDefinition? raw, Guid senderCrewId, string senderName)
    {
        if (raw == null) return null;

        string code = (raw.Code ?? "").Trim();
        // A code must be 1 to 60 characters after trimming. On and off periods must be 1 to 168
        // hours.
        if (code.Length == 0 || code.Length > 60) return null;
        if (raw.OnHours < 1 || raw.OnHours > 168) return null;
        if (raw.OffHours < 1 || raw.OffHours > 168) return null;
        // A null StandbyHours is allowed. Only a value outside 0 to 168 is refused.
        if (raw.StandbyHours is int sb && (sb < 0 || sb > 168)) return null;
        // An enum value from the wire that is out of range would otherwise deserialise as a bare
        // number, so it is refused here.
        if (!Enum.IsDefined(raw.NightMode) || !Enum.IsDefined(raw.StandbyPosition)) return null;

        return new WatchSystemDefinition
        {
            Code = code,
            OnHours = raw.OnHours, OffHours = raw.OffHours, StandbyHours = raw.StandbyHours,
            Summary = ClipShared(raw.Summary), Pros = ClipShared(raw.Pros), Cons = ClipShared(raw.Cons),
            RequiresRolling = raw.RequiresRolling,
            PairCrew = raw.RequiresRolling && raw.PairCrew,
            NightMode = raw.NightMode,
            DogWatchHours = raw.NightMode == NightWatchMode.DogWatches ? Math.Clamp(raw.DogWatchHours, 0, 12) : 0,
            StandbyPosition = raw.StandbyPosition,
            StandbySplitBeforeHours = raw.StandbySplitBeforeHours,
            StandbyDayOnNightOff = raw.StandbyDayOnNightOff,
            CreatedByPersonId = raw.CreatedByPersonId,
            // The receiving boat stamps these from who handed it across, never from what
            // the payload claims.
            CreatedByCrewId = senderCrewId, CreatedByName = senderName
        };
    }

    private static string? ClipShared(string? text)
    {
        string trimmed = (text ?? "").Trim();
        // Text is trimmed, then cut to 300 characters. A 350-character summary keeps its first
        // 300. Null becomes empty.
        return trimmed.Length <= 300 ? trimmed : trimmed.Substring(0, 300);
    }

    public static event Action? WatchReportApplied;

    /// <summary>
    /// A crew member's phone reporting from the wearable: a crew member unavailable, a
    /// postponement, a watch battery reading, a race the far end has ended, next called
    /// for or closed, or a GPS or mark ping.
    ///
    /// <paramref name="body"/> is what arrived. Returns whether it meant anything this
    /// boat could act on.
    /// </summary>
    public static bool ApplyWatchReport(string body)
    {
        // The report is applied before it is recorded, so the log line can say whether it landed.
        bool applied = ApplyWatchReportCore(body);
        try
        {
            // Reported success or not: "unrecognised" tells apart the report that landed
            // from the one this file threw away, which is the whole point of keeping it.
            AppSettings.LastWatchReport =
                (applied ? "" : "unrecognised ") + DescribeWatchReport(body);
            AppSettings.LastWatchReportAt = DateTime.Now;
        }
        catch { }
        try { WatchReportApplied?.Invoke(); } catch { }
        return applied;
    }

    /// <summary>
    /// Noted by the link itself rather than through <see cref="ApplyWatchReport"/>, for
    /// what the watch did without reporting anything.
    /// </summary>
    public static void NoteWatchChannelActivity(string what)
    {
        try
        {
            AppSettings.LastWatchChannelEvent = what;
            AppSettings.LastWatchChannelEventAt = DateTime.Now;
        }
        catch { }
        try { WatchReportApplied?.Invoke(); } catch { }
    }

    /// <summary>One line for the forensics card: which report, not its contents.</summary>
    private static string DescribeWatchReport(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return "report";
            if (root.TryGetProperty("unavailable", out _)) return "unavailable";
            if (root.TryGetProperty("apMin", out var ap))
                return "AP " + (ap.ValueKind == JsonValueKind.Number && ap.TryGetInt32(out int m)
                    ? m + " min" : "?");
            if (root.TryGetProperty("battery", out var b))
                return "battery " + (b.ValueKind == JsonValueKind.Number && b.TryGetDouble(out double pct)
                    ? Math.Round(pct) + "%" : "?");
            if (root.TryGetProperty("endRace", out _)) return "end race";
            if (root.TryGetProperty("nextRace", out _)) return "next race";
            if (root.TryGetProperty("closeRace", out _)) return "no more races";
            if (root.TryGetProperty("gpsBoat", out var gpsBoatEl))
            {
                string boatName = gpsBoatEl.ValueKind == JsonValueKind.String ? gpsBoatEl.GetString()! : "?";
                // A clear is named before the back-at check, so the all-clear never reads
                // as a new back-at.
                if (root.TryGetProperty("gpsClear", out var gpsClearEl) && gpsClearEl.ValueKind == JsonValueKind.True)
                    return "GPS ping clear " + boatName;
                if (root.TryGetProperty("gpsBackAt", out _)) return "GPS ping " + boatName;
                return "GPS ping tap " + boatName;
            }
            if (root.TryGetProperty("markSession", out _))
            {
                bool us = root.TryGetProperty("markIsUs", out var markIsUsEl)
                          && markIsUsEl.ValueKind == JsonValueKind.True;
                bool cleared = root.TryGetProperty("markClear", out var markClearEl)
                               && markClearEl.ValueKind == JsonValueKind.True;
                string boatName = us ? "(us)"
                    : root.TryGetProperty("markBoat", out var markBoatEl) && markBoatEl.ValueKind == JsonValueKind.String
                        ? markBoatEl.GetString()! : "?";
                return (cleared ? "mark ping clear " : "mark ping ") + boatName;
            }
            // The acknowledgement is named as one, so a log that holds it reads as
            // clutter rather than as a missing fact.
            if (root.TryGetProperty("ack", out _)) return "ack";
            return "report";
        }
        catch (JsonException) { return "unparseable"; }
    }

    private static bool ApplyWatchReportCore(string body)
    {
        try
        {
            using var json = JsonDocument.Parse(body);
            JsonElement root = json.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;

            // The watch's own wire name rather than who is on the wrist today: a beacon pulled
            // out and handed to another body reports under the same name as the one it left.
            if (!root.TryGetProperty("from", out var fromEl)) return false;
            // The sender is looked up among race crew and all known crew together. The result may
            // be null, and only the unavailable report needs it.
            Guid? watchCrew = WatchPairingId.Resolve(fromEl.GetString(),
                FileManager.LoadRaceCrew().Concat(FileManager.LoadAllKnownCrew()).Select(c => c.Id));

            if (root.TryGetProperty("unavailable", out var un) && un.ValueKind == JsonValueKind.True)
            {
                // An unavailable report from a watch that can't be tied to a crew member is
                // unrecognised.
                if (watchCrew is not Guid u) return false;
                SetCrewAvailability(u, false);
                return true;
            }

            if (root.TryGetProperty("apMin", out var ap) && ap.ValueKind == JsonValueKind.Number
                && ap.TryGetInt32(out int apMinutes))
            {
                SetStartPostponement(apMinutes);
                return true;
            }

            // The boat's own acknowledgement of a tap: nothing further moves here.
            if (root.TryGetProperty("ack", out _)) return true;

            if (root.TryGetProperty("endRace", out var endEl) && endEl.ValueKind == JsonValueKind.True)
            {
                var (watchRaceNo, raceAt) = WatchRaceStamp(root);
                if (watchRaceNo is int no)
                {
                    var cfg = WatchSystemConfig.LoadFromPreferences();
                    // A stamp for a different race, or for a race already ended, is answered as
                    // handled so the sender stops repeating it. A report without a race number
                    // always ends the current race.
                    if (cfg.RegattaRaceNumber != no || cfg.RaceEndedAt.HasValue) return true;
                }
                RaceLifecycle.EndRaceNow(raceAt);
                WatchSyncBridge.PushFromDiskAsync();
                return true;
            }
            if (root.TryGetProperty("closeRace", out var closeEl) && closeEl.ValueKind == JsonValueKind.True)
            {
                var cfg = WatchSystemConfig.LoadFromPreferences();
                if (!CourseTypes.IsRegatta(cfg.CourseType)) return false;
                // A regatta still being set up has nothing to close: its next race is called,
                // not waited out. Held rather than refused, because the report would only
                // say the client was behind and stop it telling the boat again.
                if (!cfg.HasRaceStart) return true;
                var (watchRaceNo, raceAt) = WatchRaceStamp(root);
                if (watchRaceNo is int no && cfg.RegattaRaceNumber != no) return true;
                // raceAt is how long ago the watch acted. Worked example: a 90-second offset
                // places "now" 90 seconds back.
                var now = BoatClock.Now(cfg) - (raceAt ?? TimeSpan.Zero);
                // A start more than one minute past that moment has not happened yet, so the close
                // is held rather than applied.
                if (cfg.EffectiveRaceStart > now.AddMinutes(1)) return true;
                RaceLifecycle.CloseRegatta(raceAt);
                WatchSyncBridge.PushFromDiskAsync();
                return true;
            }
            if (root.TryGetProperty("nextRace", out var nextEl) && nextEl.ValueKind == JsonValueKind.Number
                && nextEl.TryGetInt32(out int nextMins))
            {
                var cfg = WatchSystemConfig.LoadFromPreferences();
                if (!CourseTypes.IsRegatta(cfg.CourseType)) return false;
                var (watchRaceNo, raceAt) = WatchRaceStamp(root);
                if (watchRaceNo is int no && cfg.RegattaRaceNumber != no) return true;
                // Minutes are clamped to 0 to 120. Worked example: nextMins 10 with a 30-second
                // raceAt gives a start 9 min 30 s from now.
                var start = BoatClock.Now(cfg).AddMinutes(Math.Clamp(nextMins, 0, 120));
                if (raceAt is TimeSpan offset) start -= offset;
                RaceLifecycle.StartNextRegattaRace(start);
                WatchSyncBridge.PushFromDiskAsync();
                return true;
            }

            // A watch battery reading: banked, not broadcast.
            if (root.TryGetProperty("battery", out var batEl) && batEl.ValueKind == JsonValueKind.Number
                && batEl.TryGetDouble(out double watchBattery))
            {
                AppSettings.WatchBatteryPercent = watchBattery;
                AppSettings.WatchBatteryReportedAt = DateTime.Now;
                return true;
            }

            // A GPS ping from the device that caught it: a clear from the wrist ("I'm safe"
            // on the watch's own alert screen), a report of where it ended, or a ping
            // still out waiting on an answer.
            if (root.TryGetProperty("gpsBoat", out var gpsBoatEl) && gpsBoatEl.ValueKind == JsonValueKind.String
                && root.TryGetProperty("gpsPingAt", out var gpsPingEl) && gpsPingEl.ValueKind == JsonValueKind.Number
                && gpsPingEl.TryGetInt64(out long gpsPingAt))
            {
                // A clear is tested before a back-at, so a body carrying both is applied as the
                // clear.
                string gpsBoat = gpsBoatEl.GetString() ?? "";
                if (root.TryGetProperty("gpsClear", out var gpsClearEl) && gpsClearEl.ValueKind == JsonValueKind.True)
                    return ApplyGpsPingClear(gpsBoat, gpsPingAt);
                if (root.TryGetProperty("gpsBackAt", out var gpsBack) && gpsBack.ValueKind == JsonValueKind.Number
                    && gpsBack.TryGetInt64(out long gpsBackAt))
                {
                    double? gpsClose = root.TryGetProperty("gpsCloseM", out var gpsCloseEl)
                                        && gpsCloseEl.ValueKind == JsonValueKind.Number
                                        && gpsCloseEl.TryGetDouble(out double gpsCloseVal)
                                        ? gpsCloseVal : null;
                    return ApplyGpsPingReport(gpsBoat, gpsPingAt, gpsBackAt, gpsClose);
                }

                // A ping still out waiting on an answer, carrying where the ping fell so the
                // closing distance stops depending on how quickly the question was answered.
                double gpsLat = root.TryGetProperty("gpsPingLat", out var latEl)
                                && latEl.ValueKind == JsonValueKind.Number
                                && latEl.TryGetDouble(out double latVal) ? latVal : 0;
                double gpsLon = root.TryGetProperty("gpsPingLon", out var lonEl)
                                && lonEl.ValueKind == JsonValueKind.Number
                                && lonEl.TryGetDouble(out double lonVal) ? lonVal : 0;
                return ApplyGpsPingPending(gpsBoat, gpsPingAt, gpsLat, gpsLon);
            }

            // A mark ping, mirrored into this boat's record the way the GPS ping above was.
            if (root.TryGetProperty("markSession", out var msEl) && msEl.ValueKind == JsonValueKind.Number
                && msEl.TryGetInt64(out long markSession))
            {
                bool isUs = root.TryGetProperty("markIsUs", out var markIsUsEl) && markIsUsEl.ValueKind == JsonValueKind.True;
                string markBoat = root.TryGetProperty("markBoat", out var markBoatEl) && markBoatEl.ValueKind == JsonValueKind.String
                    ? markBoatEl.GetString() ?? "" : "";
                if (root.TryGetProperty("markClear", out var markClearEl) && markClearEl.ValueKind == JsonValueKind.True)
                    return ApplyMarkPingClear(markSession, isUs, markBoat);
                // A mark ping with neither a clear nor markAt falls through and is unrecognised.
                if (root.TryGetProperty("markAt", out var markAtEl) && markAtEl.ValueKind == JsonValueKind.Number
                    && markAtEl.TryGetInt64(out long markAt))
                    return ApplyMarkPingReport(markSession, isUs, markBoat, markAt);
            }

            return false;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// The watch's report of where a GPS ping ended, stamped back on
    /// <paramref name="boatName"/>'s outstanding ping.
    /// </summary>
    private static bool ApplyGpsPingReport(string boatName, long pingEpoch, long backEpoch, double? closeM)
    {
        // The boat is found by name, ignoring case, and the first competitor with that name wins.
        // An unknown name is unrecognised, not stored.
        if (string.IsNullOrWhiteSpace(boatName)) return false;

        var boat = FileManager.LoadCompetitors()
            .FirstOrDefault(c => string.Equals(c.Name, boatName, StringComparison.OrdinalIgnoreCase));
        if (boat == null) return false;

        // Epochs are whole Unix seconds and are read as this device's local time.
        var pingAt = DateTimeOffset.FromUnixTimeSeconds(pingEpoch).LocalDateTime;
        var backAt = DateTimeOffset.FromUnixTimeSeconds(backEpoch).LocalDateTime;

        var legs = FileManager.LoadGpsPingLegs();
        GpsPingLegs.ApplyWatchPass(legs, boat.Id, pingAt, backAt, closeM);
        FileManager.SaveGpsPingLegs(legs);
        return true;
    }

    /// <summary>
    /// A ping still out on its wrist reporting where it stood, so the boat holds the two
    /// ends of its own run instead of pairing the ping with a position taken later.
    /// </summary>
    private static bool ApplyGpsPingPending(string boatName, long pingEpoch, double lat, double lon)
    {
        if (string.IsNullOrWhiteSpace(boatName)) return false;

        var boat = FileManager.LoadCompetitors()
            .FirstOrDefault(c => string.Equals(c.Name, boatName, StringComparison.OrdinalIgnoreCase));
        if (boat == null) return false;

        var pingAt = DateTimeOffset.FromUnixTimeSeconds(pingEpoch).LocalDateTime;
        var legs = FileManager.LoadGpsPingLegs();
        GpsPingLegs.ApplyWatchPing(legs, boat.Id, pingAt, lat, lon);
        FileManager.SaveGpsPingLegs(legs);
        return true;
    }
}
