using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyneVan;

/// <summary>
/// Takes forward online what has to reach a boat: this phone's suggestions for the boat's address
/// book, anything it has cleared off its own copy of the address book, and the custom systems it
/// has made. It leaves one small sealed letter on the boat's channel, which the owner's and the
/// admins' phones pick up the next time they are online.
///
/// Everything a phone would otherwise send over the WiFi when the boat is nowhere to be found is
/// parked here, and <see cref="CollectAsync"/> takes it in on the boat's side.
/// </summary>
internal static class CloudMail
{
    /// <summary>How many suggestions a letter carries at most; the oldest give way first.</summary>
    const int MaxSuggestions = 20;
    /// <summary>The largest sealed letter the service takes in one slot.</summary>
    const int MaxSealedLength = 256 * 1024;
    /// <summary>
    /// What one of these persists under, per boat, so that switching boats does not carry it
    /// across.
    /// </summary>
    static string Key(string name, Guid boat) => $"Cloud{name}::{boat}";

    /// <summary>What went wrong the last time, kept by the Files page.</summary>
    internal static string LastError { get; private set; }
    /// <summary>When a letter actually went up; <c>null</c> is the honest "not yet".</summary>
    internal static DateTime? LastSentAt { get; private set; }

    /// <summary>Now, in Unix seconds.</summary>
    static long NowSeconds() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>Whether something noted at <paramref name="at"/> is still young enough to keep.</summary>
    static bool StillKept(long at) => CloudMailRules.StillKept(at, NowSeconds());

    /// <summary>
    /// Whether there is a boat online to leave a letter at: a boat chosen, this phone on its crew,
    /// an online address for it, and the boat's channel key.
    /// </summary>
    internal static bool CanSend => AppSettings.BoatId is { } boat
                                 && AppSettings.MyCrewId != null
                                 && CloudSync.HasJoinInfo(boat)
                                 && BoatChannel.HasKey;

    /// <summary>Sends in the background, without waiting for the reply.</summary>
    internal static void SendSoon() => Task.Run(async () =>
    {
        // The task is not awaited, so anything thrown here would go unobserved; it is logged
        // instead.
        try { await SendAsync(); }
        catch (Exception ex) { CrashLog.Record("Online mail (soon)", ex); }
    });

    /// <summary>
    /// Leaves one letter for the boat: one at a time, and not again while the same letter went up
    /// recently, unless forced.
    /// </summary>
    internal static async Task<CloudSync.Outcome> SendAsync(bool force = false)
    {
        // Starts empty so the finally can always zero it, even when no credentials were read.
        var key = Array.Empty<byte>();
        try
        {
            if (!CanSend)
                return new CloudSync.Outcome(false,
                    "This phone isn't set up to leave anything for the boat online.");
            if (!BoatChannel.TryGetCredentials(out var boatId, out var me, out key, out var why))
                return Fail(why);
            if (!CloudSync.TryJoinId(boatId, out var cloudId))
                return new CloudSync.Outcome(false,
                    "This invite doesn't carry an online address, so this phone can only get the boat over the WiFi. Ask whoever runs the boat for a fresh invite.");

            // Never two letters at once. If one is already on its way, this one leaves quietly.
            if (!await SendGate.WaitAsync(force ? TimeSpan.FromSeconds(30) : TimeSpan.Zero))
                return new CloudSync.Outcome(true, "Something is already on its way.");
            try
            {
                var sent = Build(boatId, me);
                // The same letter as last time is not sent again until it has been up a while.
                var fingerprint =
                    Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sent)));
                // Keyed per boat, so a letter sent to one boat never suppresses the same letter to
                // another.
                var alreadySent = Preferences.Get(Key("MailHash", boatId), "");
                var lastSent = ReadTime(Key("MailSentAt", boatId));
                // A stored time in the future gives a negative gap and so allows a resend rather
                // than blocking it for good.
                if (!force && alreadySent == fingerprint && lastSent is { } at
                    && DateTime.UtcNow - at is var ago && ago >= TimeSpan.Zero && ago < ResendAfter)
                    return new CloudSync.Outcome(true, "What this phone has to say is already online.");

                // Too big for the slot: try again without the CV, then without the lists as well.
                var packed = CloudCopy.SealMail(key, boatId, me, sent);
                // Each retry drops more: first the CV, then the checklists too; suggestions,
                // timings and systems always stay.
                if (packed.Length > MaxSealedLength)
                {
                    sent = Build(boatId, me, false, true);
                    packed = CloudCopy.SealMail(key, boatId, me, sent);
                }
                if (packed.Length > MaxSealedLength)
                {
                    sent = Build(boatId, me, false, false);
                    packed = CloudCopy.SealMail(key, boatId, me, sent);
                }
                if (packed.Length > MaxSealedLength)
                    return Fail(
                        $"What this phone has to say for the boat is too big to leave online " +
                        $"({packed.Length / 1024} KB; the limit is {MaxSealedLength / 1024} KB). " +
                        "Syncing over the WiFi still works.");

                var put = await CloudClient.PutSlotAsync(cloudId, CloudCopy.MailSlot(key), packed);
                // Not found means the boat has no online channel yet; it is not recorded as an
                // error.
                if (put.NotFound)
                    return new CloudSync.Outcome(false,
                        "The boat isn't online yet. This will be left for the owner's and admins' phones as soon as it is.");
                if (!put.Ok)
                    return Fail(CloudClient.Explain(put));

                // Hash and time are stored only after a successful put, so a failed send is never
                // treated as already online.
                Preferences.Set(Key("MailHash", boatId), fingerprint);
                Preferences.Set(Key("MailSentAt", boatId), DateTime.UtcNow.ToString("o"));
                LastError = null;
                // Local time, for display; the resend check reads the stored UTC time instead.
                LastSentAt = DateTime.Now;
                CloudSync.NotifyChanged();
                return new CloudSync.Outcome(true,
                    "Left for the owner's and admins' phones to pick up the next time they are online.");
            }
            finally { SendGate.Release(); }
        }
        catch (Exception ex)
        {
            // Unreachable network is expected at sea, so it is neither logged nor kept as the last
            // error.
            if (NetFailure.Unreachable(ex))
                return new CloudSync.Outcome(false,
                    "No connection to the online service just now. It will be sent when there is one.");
            CrashLog.Record("Online mail", ex);
            // Any other failure is logged and shown by its type and message.
            return Fail(ex.GetType().Name + ": " + ex.Message);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>Keeps the reason, and says it to the Files page as well.</summary>
    static CloudSync.Outcome Fail(string message)
    {
        LastError = message;
        CloudSync.NotifyChanged();
        return new CloudSync.Outcome(false, message);
    }

    /// <summary>
    /// The letter as it goes up: the profile, the CV, the suggestions still fresh, the timings, the
    /// checklists, and the custom systems in both senses &#8212; the ones this phone has made, and
    /// the codes of the ones it has let go of, so the boat drops them too.
    /// </summary>
    internal static string Build(Guid boat, Guid me, bool withCv = true, bool withLists = true)
    {
        // The claim carries this phone's person id so the boat can tell whose letter it is.
        var o = new JsonObject { ["v"] = 1, ["claim"] = new JsonObject { ["person"] = AppSettings.PersonId.ToString() } };

        var own = FileManager.LoadAllKnownCrew().FirstOrDefault(c => c.Id == me);
        if (own != null)
        {
            // The passport set is stripped before the profile leaves the phone.
            var profile = ProfileDetails.From(own).WithoutPassportSet();
            if (!profile.IsEmpty)
                o["profile"] = JsonSerializer.SerializeToNode(profile);
        }
        if (withCv && own != null)
        {
            var cv = CrewCvs.OwnToSend(boat, own);
            if (cv != null)
                o["cv"] = JsonNode.Parse(cv);
        }

        var suggestions = ReadSuggestions(boat);
        if (suggestions.Count > 0) o["suggest"] = suggestions;

        if (ReadTiming(boat) is { } timing) o["timing"] = timing;

        if (withLists && ChecklistSync.MailPart() is { } lists) o["lists"] = lists;

        List<WatchSystemDefinition> mine;
        // A failed load is treated as no custom systems, so the letter still goes without them.
        try { mine = FileManager.LoadMyCustomSystems(); }
        catch { mine = new(); }
        // A code both removed and present again among this phone's systems is not sent as a
        // removal.
        var removed = ReadRemovals(boat)
            .Where(r => !mine.Any(m => string.Equals(m.Code, r.code, StringComparison.OrdinalIgnoreCase)))
            .Select(r => r.code).ToList();

        // Both lists are capped at 50 each, so one letter cannot grow without bound from them.
        if (mine.Count > 0 || removed.Count > 0)
            o["systems"] = new JsonObject
            {
                ["systems"] = JsonSerializer.SerializeToNode(mine.Take(50).ToList(), WireOptions),
                ["remove"] = new JsonArray(removed.Take(50).Select(r => (JsonNode)JsonValue.Create(r)).ToArray())
            };

        return o.ToJsonString();
    }

    /// <summary>Remembers the latest timing snapshot for the next letter to this boat.</summary>
    internal static void NoteTiming(string snapshotJson)
    {
        if (AppSettings.BoatId is not { } boat) return;
        Preferences.Set(Key("MailTiming", boat), snapshotJson);
    }

    /// <summary>The timing snapshot remembered for this boat, or nothing once it is too old.</summary>
    static JsonObject ReadTiming(Guid boat)
    {
        try
        {
            // An empty or missing snapshot makes Parse throw and ends up as null; a snapshot with
            // no usable time is also dropped.
            if (JsonNode.Parse(Preferences.Get(Key("MailTiming", boat), ""))
                is JsonObject o && o["at"] is JsonValue at
                && at.TryGetValue<long>(out var when)
                && StillKept(when)) return o;
        }
        catch (JsonException) { }
        return null;
    }

    // --- What this phone wants the boat to take in ---------------------------

    internal static void NoteSuggestion(ContactEntry contact)
    {
        if (AppSettings.BoatId is not { } boat) return;
        var entry = new JsonObject
        {
            ["name"] = (contact.Name ?? "").Trim(),
            ["surname"] = (contact.Surname ?? "").Trim(),
            ["phone"] = (contact.Phone ?? "").Trim(),
            ["email"] = (contact.Email ?? "").Trim(),
            ["notes"] = (contact.Notes ?? "").Trim(),
            ["at"] = NowSeconds()
        };
        var list = ReadSuggestions(boat);
        // Walks backwards so removals do not shift the entries still to be checked; matching is by
        // name and surname, case-insensitive.
        for (var i = list.Count - 1; i >= 0; i--)
            if (list[i] is JsonObject o
                && string.Equals(Text(o["name"]), Text(entry["name"]), StringComparison.OrdinalIgnoreCase)
                && string.Equals(Text(o["surname"]), Text(entry["surname"]), StringComparison.OrdinalIgnoreCase))
                list.RemoveAt(i);
        // The new entry goes to the end, so the oldest fall off the front when over the cap of 20.
        list.Add(entry);
        while (list.Count > MaxSuggestions) list.RemoveAt(0);
        Preferences.Set(Key("MailSuggest", boat), list.ToJsonString());
    }

    internal static void NoteRemoval(string code)
    {
        if (AppSettings.BoatId is not { } boat || string.IsNullOrWhiteSpace(code)) return;
        var wanted = code.Trim();
        var list = ReadRemovals(boat);
        // A repeated code replaces its earlier entry and takes the new time rather than adding a
        // duplicate.
        list.RemoveAll(r => string.Equals(r.code, wanted, StringComparison.OrdinalIgnoreCase));
        list.Add((wanted, NowSeconds()));
        // Keeps the 50 most recent removals.
        var kept = list.TakeLast(50).ToList();
        Preferences.Set(Key("MailRemove", boat),
            new JsonArray(kept.Select(r => (JsonNode)new JsonObject { ["c"] = r.code, ["at"] = r.at })
                              .ToArray()).ToJsonString());
    }

    // --- Collecting what is waiting ------------------------------------------

    /// <summary>
    /// Goes through what has been left on this boat's channel by its crew, opens each letter whose
    /// revision has not been taken in yet, and applies it. Returns how many letters changed
    /// something.
    /// </summary>
    internal static async Task<int> CollectAsync(
        Guid boat, byte[] secret, string cloudId, string token, CancellationToken ct)
    {
        var (listing, slots) = await CloudClient.ListSlotsAsync(cloudId, token, "mail-", ct);
        if (!listing.Ok || slots.Count == 0) return 0;

        // Compared by name and revision, never by time: the writer's clock is not the boat's.
        var seen = ReadSeen(boat);
        // A slot is wanted when its name is new or its revision differs, including a lower
        // revision.
        var wanted = slots.Where(s => !seen.TryGetValue(s.Name, out var rev) || rev != s.Rev).ToList();
        if (wanted.Count == 0) return 0;

        // Who might have written a given letter, each with their key.
        var members = new Dictionary<string, (Guid id, byte[] key)>(StringComparer.Ordinal);
        try
        {
            // The watch's standard system codes, fetched once and only when there is mail to apply.
            HashSet<string> standard = null;

            foreach (var crew in FileManager.LoadAllKnownCrew())
            {
                // Each known crew member's key is derived from the boat secret, and the slot name
                // from that key, so a slot maps back to its writer.
                var root = LanSeal.DeriveRootKey(secret, boat, crew.Id);
                members[CloudCopy.MailSlot(root)] = (crew.Id, root);
            }

            var applied = 0;
            foreach (var slot in wanted)
            {
                ct.ThrowIfCancellationRequested();
                // A slot from no known crew member is marked seen and skipped until its revision
                // changes.
                if (!members.TryGetValue(slot.Name, out var who)) { seen[slot.Name] = slot.Rev; continue; }

                var got = await CloudClient.GetSlotAsync(cloudId, slot.Name, token, null, ct);
                // A failed fetch is not marked seen, so the slot is tried again on the next
                // collect.
                if (!got.Ok) continue;
                // The revision of what was actually fetched, falling back to the listing's.
                var rev = got.Rev != 0 ? got.Rev : slot.Rev;

                if (!CloudCopy.TryOpenMail(who.key, boat, who.id, got.Body, out var json, out _))
                {
                    seen[slot.Name] = rev; // not one of this boat's letters, and not worth asking again
                    continue;
                }

                JsonObject mail;
                try { mail = JsonNode.Parse(json) as JsonObject; }
                catch (JsonException) { mail = null; }
                if (mail == null) { seen[slot.Name] = rev; continue; }

                // Receives the listing's time, not the fetched revision.
                CloudCvs.NoteMailCv(who.id, mail, slot.At);

                // Only suggestions newer than the last ones applied from this sender go on.
                var newestSuggestion = KeepNewSuggestions(boat, who.id, mail);
                // Fetched only when the first letter gets this far, and then reused for the rest.
                standard ??= await WatchSystems.StandardCodesAsync();
                var summary = BoatServer.ApplyMail(who.id, mail, standard);
                // Marked seen only after applying, so a throw in ApplyMail leaves the slot to be
                // retried.
                seen[slot.Name] = rev;
                if (newestSuggestion > 0)
                    MarkSuggestionsApplied(boat, who.id, newestSuggestion);
                // Counts only letters whose apply reported a change.
                if (summary.Length > 0) applied++;
            }

            // Written here as well as in finally; the finally write also keeps progress when
            // cancelled or failed midway.
            WriteSeen(boat, seen);
            return applied;
        }
        finally
        {
            // Derived keys are zeroed whether collecting finished or threw.
            foreach (var m in members.Values) CryptographicOperations.ZeroMemory(m.key);
            try { WriteSeen(boat, seen); } catch { }
        }
    }

    /// <summary>Which revision of a slot has been applied, by slot name.</summary>
    static Dictionary<string, long> ReadSeen(Guid boat) => ReadLongs(Key("MailSeen", boat));
    static void WriteSeen(Guid boat, Dictionary<string, long> seen) => WriteLongs(Key("MailSeen", boat), seen);

    /// <summary>The time of the newest suggestion this boat has applied from a sender.</summary>
    static long SuggestionsAppliedUpTo(Guid boat, Guid sender)
        => ReadLongs(Key("MailSuggestMark", boat)).TryGetValue(sender.ToString("D"), out var at) ? at : 0;
    static void MarkSuggestionsApplied(Guid boat, Guid sender, long at)
    {
        var marks = ReadLongs(Key("MailSuggestMark", boat));
        // The mark only moves forward; an older letter cannot lower it.
        if (marks.TryGetValue(sender.ToString("D"), out var previous) && previous >= at) return;
        marks[sender.ToString("D")] = at;
        WriteLongs(Key("MailSuggestMark", boat), marks);
    }

    /// <summary>
    /// Keeps a sender's suggestions only when they are newer than the last suggestions applied from
    /// that sender, and says how new is the newest one kept.
    /// </summary>
    static long KeepNewSuggestions(Guid boat, Guid sender, JsonObject mail)
        => CloudMailRules.KeepNewSuggestions(mail, SuggestionsAppliedUpTo(boat, sender));

    static Dictionary<string, long> ReadLongs(string key)
    {
        var map = new Dictionary<string, long>(StringComparer.Ordinal);
        try
        {
            // Unreadable stored text yields an empty map, which for the seen list means every slot
            // is fetched again.
            if (JsonNode.Parse(Preferences.Get(key, "{}")) is JsonObject o)
                foreach (var (name, node) in o)
                    if (node is JsonValue v && v.TryGetValue<long>(out var n)) map[name] = n;
        }
        catch (JsonException) { }
        return map;
    }

    static void WriteLongs(string key, Dictionary<string, long> map)
    {
        var o = new JsonObject();
        foreach (var (name, n) in map) o[name] = n;
        Preferences.Set(key, o.ToJsonString());
    }

    static JsonArray ReadSuggestions(Guid boat)
    {
        try
        {
            // Old or untimed entries are dropped on every read, so stale ones vanish at the next
            // note or send.
            if (JsonNode.Parse(Preferences.Get(Key("MailSuggest", boat), "[]")) is JsonArray a)
            {
                // Suggestions without a time, or too old, are dropped.
                for (var i = a.Count - 1; i >= 0; i--)
                    if ((a[i] is not JsonObject o || o["at"] is not JsonValue at
                         || !at.TryGetValue<long>(out var when) || !StillKept(when)))
                        a.RemoveAt(i);
                return a;
            }
        }
        catch (JsonException) { }
        return new JsonArray();
    }

    static List<(string code, long at)> ReadRemovals(Guid boat)
    {
        var list = new List<(string, long)>();
        try
        {
            if (JsonNode.Parse(Preferences.Get(Key("MailRemove", boat), "[]")) is JsonArray a)
                foreach (var node in a)
                    if (node is JsonObject o)
                    {
                        var code = Text(o["c"]);
                        var at = o["at"] is JsonValue v && v.TryGetValue<long>(out var n) ? n : 0;
                        // An entry with no time reads as 0 and StillKept rejects it.
                        if (code.Length > 0 && StillKept(at)) list.Add((code, at));
                    }
        }
        catch (JsonException) { }
        return list;
    }

    static string Text(JsonNode node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>
    /// Read as round-trip and turned to UTC, to compare with DateTime.UtcNow.
    /// </summary>
    static DateTime? ReadTime(string key)
        => DateTime.TryParse(Preferences.Get(key, ""), null, DateTimeStyles.RoundtripKind, out var t)
            ? t.ToUniversalTime() : null;

    static readonly JsonSerializerOptions WireOptions = new();

    // One letter out at a time, and the same letter is not sent again within a week.
    static readonly SemaphoreSlim SendGate = new(1, 1);
    static readonly TimeSpan ResendAfter = TimeSpan.FromDays(7);
}
