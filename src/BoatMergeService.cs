using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace SyneVan;

/// <summary>
/// The client half of <see cref="BoatMerge"/>. The joiner asks the host phone for its
/// <b>doc</b>, merges it with its own copy against the last copy both phones agreed on,
/// applies the result here and pushes back what the host is missing. A host that
/// answers without the <b>merge</b> marker is running an older version and nothing is
/// changed.
/// </summary>
static class BoatMergeService
{
    // One conversation at a time. A second tap on Sync boat while the first is still
    // running is turned away rather than merged twice against the same base.
    internal static readonly SemaphoreSlim OneAtATime = new(1, 1);

    const string OlderPhoneMessage =
        "The phone you synced with is running an older version of SyneVan, which can't merge an admin's changes. Update SyneVan on that phone, then sync again. Nothing was changed on either phone.";

    /// <summary>What the last sync did, for the line under the button. Set when one succeeds.</summary>
    public static string? LastSummary { get; internal set; }

    /// <summary>
    /// Something that went wrong after the sync itself worked, shown as its own
    /// message rather than on the summary. Set when that happens.
    /// </summary>
    public static string? LastWarning { get; internal set; }

    internal static void ResetReport()
    {
        LastSummary = null;
        LastWarning = null;
    }

    /// <summary>
    /// The crew list and schedule came through and the joiner is now an admin, but the
    /// admin exchange afterwards did not go. Recorded on its own so the success line
    /// doesn't show with the error.
    /// </summary>
    internal static void NoteFollowUpProblem(string? error)
    {
        LastSummary = null;
        LastWarning = "The crew list and schedule came through. You're an admin on this boat now, but this phone couldn't swap admin changes with that one yet" +
            (string.IsNullOrWhiteSpace(error) ? "." : ": " + error);
    }

    // ---- two-way merge ------------------------------------------------------

    /// <summary>
    /// Merges with the host phone, in both directions.
    /// <para>
    /// When <paramref name="mayApplyNow"/> is given and says no, the merge stops right
    /// after the host's answer arrives, before anything on this phone is touched, and
    /// is done at the next sync. Null (the default) means apply now.
    /// </para>
    /// </summary>
    internal static async Task<(bool Ok, string? Error)> MergeAsync(
        HttpClient http, string baseUrl, Guid boatId, Guid crewId, byte[] key,
        Func<Task<bool>>? mayApplyNow = null)
    {
        // WaitAsync(0) never queues: a second caller gets false at once instead of waiting its
        // turn, so two merges can never run against the same stored base.
        if (!await OneAtATime.WaitAsync(0))
            return (false, "A sync is already under way — try again once it has finished.");
        try
        {
            // The semaphore is released in finally, so an exception from the merge still frees the
            // next sync.
            return await MergeOnceAsync(http, baseUrl, boatId, crewId, key, mayApplyNow);
        }
        finally { OneAtATime.Release(); }
    }

    static async Task<(bool Ok, string? Error)> MergeOnceAsync(
        HttpClient http, string baseUrl, Guid boatId, Guid crewId, byte[] key,
        Func<Task<bool>>? mayApplyNow)
    {
        // Both report lines are cleared up front so a failed sync never shows the previous sync's
        // summary.
        LastSummary = null;
        LastWarning = null;

        // Tells the host which hosts this phone already holds an agreed copy for.
        var hello = new JsonObject
        {
            ["v"] = 2,
            ["merge"] = true,
            ["known"] = new JsonArray(KnownHosts(boatId).Select(h => (JsonNode?)JsonValue.Create(h)).ToArray()),
        };

        var got = await BoatSyncService.GetStateAsync(baseUrl, boatId, crewId, key,
            Encoding.UTF8.GetBytes(hello.ToJsonString()));
        if (!got.Ok) return (false, got.Error ?? $"The other phone returned an error ({got.Status}).");

        var reply = ParseObject(got.Body);
        // A reply without the merge key comes from a host that cannot merge; leaving here changes
        // nothing on either phone.
        if (reply is null || reply["merge"] is null)
            return (false, OlderPhoneMessage);

        // The name comes from whoever's answering, not from us.
        var hostName = Str(reply["hostName"]);
        var who = hostName.Length > 0 ? hostName + "'s phone" : "the other phone";

        // Recorded before the apply gate below, so a host's request for details is noted even when
        // the merge itself is put off.
        CrewDetailsRequest.NoteFromBoat(Str(reply["askDetails"]));

        // The gate is checked only after the host has answered and before anything local is
        // written, so deferring costs one round trip and no state.
        if (mayApplyNow is not null && !await mayApplyNow())
            return (false, "Not merged just now: it waits until Home is on screen.");

        // A host that does not list this phone as an admin gets no merge; the crew path decides
        // whether to follow the owner or refuse.
        if (!IsTrue(reply["admin"]))
            return FollowAsCrewOrRefuse(reply, boatId, who);

        var remote = reply["doc"] as JsonObject;

        if (remote is null)
            return (false, Capitalise(who) + " answered, but not with a boat. Nothing was changed.");
        // A missing or unparsable BoatId fails TryParse and is refused the same way as a different
        // boat.
        if (!Guid.TryParse(Str(remote["BoatId"]), out var remoteBoat) || remoteBoat != boatId)
            return (false, Capitalise(who) + " is holding a different boat from this one, so nothing was changed.");

        // The last agreed copy is kept per host.
        var host = HostKey(Str(reply["host"]));
        // A missing or unreadable base file both give null, which makes this a first merge with
        // this host.
        var myBase = LoadBase(boatId, host);

        // Without an agreed copy, the host's deletions arrive with the doc.
        var remoteDeleted = myBase is null ? BoatMerge.ReadDeleted(reply["tomb"]) : null;

        // The backup is taken only on the direct path; a caller that supplies a gate is left to
        // arrange its own. Any failure is swallowed so it cannot block the merge.
        if (mayApplyNow is null)
        {
            // Ahead of touching anything: a merge is not undoable.
            try { await AutoBackup.WriteAsync(); } catch { }
        }

        BoatMerge.Outcome outcome;
        // Building our document, merging and applying all happen under the server's write gate, so
        // an incoming write cannot land between reading this phone's copy and replacing it.
        lock (BoatServer.WriteGate)
        {
            var ourDoc = BoatStateExport.BuildMergeDocument();
            outcome = BoatMerge.Merge(
                myBase, ourDoc, remote,
                myBase is null ? BoatStateExport.DeletedIdsForMerge() : null,
                remoteDeleted,
                AppSettings.MyCrewId?.ToString(),
                Str(reply["host"]),
                null);

            BoatStateDto? merged;
            try { merged = JsonSerializer.Deserialize<BoatStateDto>(outcome.Merged); }
            catch (JsonException ex)
            {
                CrashLog.Record("Boat merge (reading the merged boat)", ex);
                return (false, "The two phones' copies couldn't be put together, so nothing was changed. The details are under Settings ▸ Sharing ▸ Last error.");
            }
            if (merged is null)
                return (false, "The two phones' copies couldn't be put together, so nothing was changed.");

            var applied = BoatStateExport.ApplyMerged(merged);
            // A non-null result is an error message from the apply; the base is left unsaved, so
            // the next sync merges against the old one again.
            if (applied is not null) return (false, applied);
        }

        // Stamped once the merged boat is applied, even if the push back to the host fails later.
        AppSettings.LastSyncedAt = DateTime.Now;

        var warnings = new List<string>();

        var change = BoatInvite.TakeSecretFromBoat(boatId, Str(reply["secret"]));
        if (change != BoatInvite.SecretChange.None)
        {
            // Not awaited: the backup runs in the background while the push goes ahead.
            AutoBackup.WriteAsync();   // this phone now holds the boat's copy
            if (change == BoatInvite.SecretChange.Replaced)
                warnings.Add("This phone had made a key of its own for this boat. It uses the boat's key now, so any invite you sent from this phone before today needs sending again.");
        }

        // What this sync has agreed on becomes the next base. If the push fails, the
        // host's copy is the base instead, so the changes go again next time.
        var agreed = outcome.Merged;
        var sentOk = true;

        if (outcome.HasPatch)
        {
            var sent = await PushAsync(http, baseUrl, boatId, crewId, key, outcome.Patch);
            if (!sent.Ok)
            {
                sentOk = false;
                // When the push fails, the host's own copy becomes the base, so our changes still
                // show as differences from it and are sent again next time.
                agreed = remote;
                warnings.Add(
                    $"Your changes didn't reach {who} this time ({sent.Error}). " +
                    $"They're safe on this phone and will go at the next sync.");
            }
        }

        // Saved whether or not the push worked; only its content depends on that.
        SaveBase(boatId, host, agreed);

        LastSummary = BoatMerge.Summarise(who, outcome, sentOk);
        LastWarning = warnings.Count > 0 ? string.Join("\n\n", warnings) : null;
        return (true, null);
    }

    // ---- not an admin: follow the owner's record of us ----------------------

    /// <summary>
    /// This phone says it is an admin but the host's phone does not have it down as
    /// one. If the host is the owner, this phone takes the owner's boat and follows it
    /// like the rest of the crew; otherwise nothing is changed.
    /// </summary>
    static (bool Ok, string? Error) FollowAsCrewOrRefuse(
        JsonObject reply, Guid boatId, string who)
    {
        // Only the owner's word can demote this phone. Any other host refusing leaves everything
        // as it was.
        if (!IsTrue(reply["hostIsOwner"]))
            return (false,
                Capitalise(who) + " doesn't have you down as an admin of this boat — it may not have heard yet, or you may have been taken off the admins. Sync with the owner's phone to find out. Nothing was changed.");

        BoatStateDto? boat;
        // Web defaults here, unlike the merge path, so property names match case-insensitively.
        // Unreadable JSON counts as no boat.
        try { boat = reply["doc"]?.Deserialize<BoatStateDto>(new JsonSerializerOptions(JsonSerializerDefaults.Web)); }
        catch (JsonException) { boat = null; }
        if (boat is null)
            return (false, "The owner's phone answered, but not with a boat. Nothing was changed.");

        string? err;
        lock (BoatServer.WriteGate)
            err = BoatStateExport.Apply(boat, false, false);
        if (err is not null) return (false, err);

        BoatInvite.ForgetSecret(boatId);
        // Once demoted, this phone drops the boat key and every per-host base and anchor, so a
        // later admin sync starts with no base.
        ForgetBoat(boatId);

        LastSummary   = "Synced with the owner's phone.";
        LastWarning   = "The owner's phone says you're no longer an admin on this boat, so this phone now follows it like the rest of the crew.";
        return (true, null);
    }

    // ---- shared pieces ------------------------------------------------------

    /// <summary>POSTs a /api/merge ask and returns whether the other phone acknowledged it.</summary>
    static async Task<(bool Ok, string? Error)> PushAsync(
        HttpClient http, string baseUrl, Guid boatId, Guid crewId, byte[] key, JsonObject patch)
    {
        // Deep-cloned because a JsonNode can have only one parent, and the patch still belongs to
        // the merge outcome.
        var envelope = new JsonObject { ["v"] = 1, ["patch"] = patch.DeepClone() };
        try
        {
            var r = await LanSealClient.PostAsync(
                http, baseUrl, "/api/merge", "merge", boatId, crewId, key,
                Encoding.UTF8.GetBytes(envelope.ToJsonString()));
            if (!r.Ok) return (false, r.Error ?? $"error {r.Status}");

            var reply = ParseObject(r.Body);
            return reply is not null && IsTrue(reply["ok"])
                ? (true, null)
                : (false, "it didn't confirm them");
        }
        catch (Exception ex) when (BoatSyncService.Unreachable(ex))
        {
            return (false, "the connection dropped");
        }
    }

    // ---- the per-host record of what both phones last agreed ----------------

    static string BaseFile(Guid boatId, string host)
        => Path.Combine(FileManager.BasePath, $"mergebase-{boatId:N}-{host}.json");

    /// True when this phone has already talked with that host about this boat.
    internal static bool HasBase(Guid boatId, string host)
    {
        // Any IO error reads as no base, the same as a first meeting with that host.
        try { return File.Exists(BaseFile(boatId, host)); }
        catch { return false; }
    }

    static string AnchorFile(Guid boatId)
        => Path.Combine(FileManager.BasePath, $"mergeanchor-{boatId:N}.json");

    /// <summary>
    /// The last copy of this boat this phone published, or null if there is none.
    /// </summary>
    internal static JsonObject? LoadAnchor(Guid boatId)
    {
        try
        {
            var path = AnchorFile(boatId);
            return File.Exists(path)
                ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject
                : null;
        }
        catch (Exception ex)
        {
            CrashLog.Record("Boat merge (reading the last published copy)", ex);
            return null;
        }
    }

    internal static void SaveAnchor(Guid boatId, JsonObject doc)
    {
        try
        {
            Directory.CreateDirectory(FileManager.BasePath);
            File.WriteAllText(AnchorFile(boatId), doc.ToJsonString());
        }
        catch (Exception ex) { CrashLog.Record("Boat merge (saving the last published copy)", ex); }
    }

    internal static bool HasAnchor(Guid boatId)
    {
        try { return File.Exists(AnchorFile(boatId)); }
        catch { return false; }
    }

    internal static void DeleteAnchor(Guid boatId)
    {
        try
        {
            var path = AnchorFile(boatId);
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    internal static JsonObject? LoadBase(Guid boatId, string host)
    {
        try
        {
            var path = BaseFile(boatId, host);
            return File.Exists(path)
                ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject
                : null;
        }
        catch (Exception ex)
        {
            CrashLog.Record("Boat merge (reading the last agreed copy)", ex);
            return null;
        }
    }

    internal static void SaveBase(Guid boatId, string host, JsonObject doc)
    {
        try
        {
            Directory.CreateDirectory(FileManager.BasePath);
            File.WriteAllText(BaseFile(boatId, host), doc.ToJsonString());
        }
        catch (Exception ex) { CrashLog.Record("Boat merge (saving the agreed copy)", ex); }
    }

    /// <summary>The hosts this phone holds an agreed copy of this boat for.</summary>
    static List<string> KnownHosts(Guid boatId)
    {
        var hosts = new List<string>();
        try
        {
            if (!Directory.Exists(FileManager.BasePath)) return hosts;
            var prefix = $"mergebase-{boatId:N}-";
            foreach (var file in Directory.GetFiles(FileManager.BasePath, prefix + "*.json"))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                // The host part is what follows the prefix; a file named with the bare prefix adds
                // nothing.
                if (name.Length > prefix.Length) hosts.Add(name[prefix.Length..]);
            }
        }
        catch { }
        return hosts;
    }

    /// <summary>Drops every agreed copy and the published copy kept for this boat.</summary>
    internal static void ForgetBoat(Guid boatId)
    {
        try
        {
            if (!Directory.Exists(FileManager.BasePath)) return;
            foreach (var file in Directory.GetFiles(FileManager.BasePath, $"mergebase-{boatId:N}-*.json"))
                File.Delete(file);
        }
        catch { }
        DeleteAnchor(boatId);
    }

    /// <summary>File name part for a host.</summary>
    internal static string HostKey(string? raw)
    {
        // Only lower-case hex digits and '-' survive, so a host id cannot reach outside the folder
        // or change the file pattern. At most 64 characters are kept; an empty result becomes
        // "unknown". For example "AB-12/x" becomes "ab-12".
        var clean = new string(
            (raw ?? "").ToLowerInvariant().Where(c => c is >= '0' and <= '9' or >= 'a' and <= 'f' or '-').ToArray());
        return clean.Length > 0 ? clean[..Math.Min(clean.Length, 64)] : "unknown";
    }

    // ---- small helpers ------------------------------------------------------

    static JsonObject? ParseObject(byte[] body)
    {
        try { return JsonNode.Parse(body) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Anything other than a JSON string, null included, reads as "", so callers never see null.
    /// </summary>
    static string Str(JsonNode? node)
        => node is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() ?? "" : "";

    /// <summary>
    /// Only a JSON true counts. The string "true" or 1 does not.
    /// </summary>
    static bool IsTrue(JsonNode? node)
        => node is JsonValue v && v.GetValueKind() == JsonValueKind.True;

    static string Capitalise(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
