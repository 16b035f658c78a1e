using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SyneVan;

/// <summary>Shares the boat's running lists — snags, jobs and the helm log — between a crew
/// phone and the boat: by cloud mail when that can send, and straight to the boat over the
/// local network when it can't.</summary>
internal static class ChecklistSync
{
    /// <summary>How many rows of a single list go out at most, newest first.</summary>
    internal const int MaxPerList = 600;

    /// <summary>Rows changed longer ago than this aren't sent; rows with no real date always are.</summary>
    internal static readonly TimeSpan SendWindow = TimeSpan.FromDays(30);

    /// <summary>How long after the last change a push waits, so changes can pile up.</summary>
    private static readonly TimeSpan Settle = TimeSpan.FromSeconds(8);

        /// <summary>
        /// Holds the delay that is waiting; a new change cancels it and takes its place.
        /// </summary>
        private static CancellationTokenSource? _pending;

        /// <summary>
        /// One push at a time; a push that finds it busy is skipped and not queued.
        /// </summary>
        private static readonly SemaphoreSlim PushGate = new(1, 1);

    /// <summary>True on a crew member's phone that belongs to a boat and doesn't sync as its admin.</summary>
    internal static bool IsCrewSender =>
        AppSettings.BoatId != null
        && AppSettings.MyCrewId != null && !string.IsNullOrWhiteSpace(AppSettings.MyInviteToken)
        && !Capabilities.SyncsAsAdmin;

    /// <summary>Notes a local change; a push follows once nothing else has changed for
    /// <see cref="Settle"/>.</summary>
    internal static void NoteChanged()
    {
        // Called from UI code, so a failure is logged here and never thrown to the caller.
        try
        {
            if (!IsCrewSender) return;
            var cts = new CancellationTokenSource();
            // Swaps atomically, so exactly one pending delay survives a burst of changes. Only the
            // replaced source is cancelled, never disposed.
            Interlocked.Exchange(ref _pending, cts)?.Cancel();
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(Settle, cts.Token);
                    await PushNowAsync();
                }
                catch (OperationCanceledException)
                {
                    // a newer push has taken this one's place
                }
                catch (Exception ex)
                {
                    CrashLog.Record("Checklists (soon)", ex);
                }
            });
        }
        catch (Exception ex)
        {
            CrashLog.Record("Checklists (noting a change)", ex);
        }
    }

    /// <summary>Sends the current lists right away: by cloud mail if that works, otherwise
    /// straight to the boat if it can be reached quietly.</summary>
    internal static async Task PushNowAsync()
    {
        if (!IsCrewSender) return;
        // A zero timeout means a push arriving mid-push returns at once, and its changes wait for
        // the next NoteChanged.
        if (!await PushGate.WaitAsync(0)) return;   // a push is already running
        try
        {
            if (CloudMail.CanSend)
            {
                var render = await CloudMail.SendAsync(false);
                // When the mail fails, the code falls through to the direct path.
                if (render.Ok) return;          // it was accepted
            }
            if (BoatSyncService.MayReachHostQuietly())
                await BoatChecklistService.TrySyncAsync();
        }
        finally { PushGate.Release(); }
    }

    // ──────────────────────────────────────────────────────── what goes out

    internal static Wire BuildWire(DateTime nowUtc) => new()
    {
        Race = WatchSystemConfig.LoadFromPreferences().RaceId,
        Snags = Recent(FileManager.LoadSnagsAll(), nowUtc),
        Jobs = Recent(FileManager.LoadRaceJobsAll(), nowUtc),
        Helm = Recent(FileManager.LoadHelmLogAll(), nowUtc),
    };

    /// <summary>The rows of a list worth sending: undated or changed within <see cref="SendWindow"/>,
    /// newest first, at most <see cref="MaxPerList"/>.</summary>
    internal static List<T> Recent<T>(IEnumerable<T> all, DateTime nowUtc) where T : class, IChecklistItem =>
        all.Where(i => i.ChangedAt.Year < 2000 || nowUtc - i.ChangedAt < SendWindow)
           .OrderByDescending(i => i.ChangedAt)
           .Take(MaxPerList)
           .ToList();

    /// <summary>The lists as a part of an outgoing mail, or null if there's nothing to send.</summary>
    internal static JsonObject? MailPart()
    {
        try
        {
            if (!IsCrewSender) return null;
            var wire = BuildWire(DateTime.UtcNow);
            // Returns null rather than an empty part when nothing is worth sending.
            if (wire.Snags.Count == 0 && wire.Jobs.Count == 0 && wire.Helm.Count == 0) return null;
            return JsonSerializer.SerializeToNode(wire) as JsonObject;
        }
        catch (Exception ex)
        {
            CrashLog.Record("Checklists (mail)", ex);
            return null;
        }
    }

    // ──────────────────────────────────────────────────────── what comes back

    /// <summary>Takes the boat's reply into the local lists; the helm log only if it belongs to
    /// the current race.</summary>
    internal static void TakeReply(Wire reply, DateTime postedAt)
    {
        // The same lock the boat server writes under, so a reply and a local save never interleave
        // their read-modify-write.
        lock (BoatServer.WriteGate)
        {
            // The snag and job lists are merged whatever race the reply names.
            FileManager.StoreSnagsAll(ChecklistMerge.ApplyReply(FileManager.LoadSnagsAll(), reply.Snags, postedAt));
            FileManager.StoreRaceJobsAll(ChecklistMerge.ApplyReply(FileManager.LoadRaceJobsAll(), reply.Jobs, postedAt));
            if (reply.Race == WatchSystemConfig.LoadFromPreferences().RaceId)
                FileManager.StoreHelmLogAll(ChecklistMerge.ApplyReply(FileManager.LoadHelmLogAll(), reply.Helm, postedAt));
        }
        // Raised outside the lock, so listeners can read the files without blocking on it.
        RaiseChanged();
    }

    // ──────────────────────────────────────────────────────── telling the pages

    /// <summary>Raised after the stored lists have been changed by a sync.</summary>
    internal static event Action? Changed;

    private static void RaiseChanged()
    {
        // Every listener's exception is swallowed, and if one throws, the listeners after it are
        // not called.
        try { Changed?.Invoke(); }
        catch { /* a listener's failure is not the sync's */ }
    }

    /// <summary>On the boat: applies the lists a crew member's phone sent, and answers with the
    /// boat's current copies.</summary>
    internal static LanSealServer.Reply ApplyFromCrew(Guid crewId, byte[] request)
    {
        Wire? incoming;
        try { incoming = JsonSerializer.Deserialize<Wire>(request); }
        catch (JsonException) { incoming = null; }
        // A JSON null body also comes back as a null Wire.
        if (incoming == null) return LanSealServer.Reply.Refused(400, "Those lists weren't readable.");

        // The sender's rights come from the boat's own crew list, never from anything the phone
        // sent.
        var crew = FileManager.LoadAllKnownCrew().FirstOrDefault(c => c.Id == crewId);
        if (crew == null) return LanSealServer.Reply.Refused(404, "That crew member isn't on this boat any more.");

        // The owner and the boat's admins count as admins.
        var actor = new ChecklistActor(crew.Id, crew.DisplayName,
            AppSettings.BoatOwnerCrewId == crew.Id || crew.IsBoatAdmin);

        // A list given explicitly as null in the JSON comes through null despite the initialisers.
        var (snags, jobs, helm) = (incoming.Snags ?? new(), incoming.Jobs ?? new(), incoming.Helm ?? new());

        var now = DateTime.UtcNow;
        var snagsNow = ChecklistMerge.AcceptFrom(FileManager.LoadSnagsAll(), snags, actor, now);
        // The file is rewritten only when something was taken, so a Refused-only bundle leaves the
        // files untouched.
        if (snagsNow.Taken > 0) FileManager.StoreSnagsAll(snagsNow.List);
        var jobsNow = ChecklistMerge.AcceptFrom(FileManager.LoadRaceJobsAll(), jobs, actor, now);
        if (jobsNow.Taken > 0) FileManager.StoreRaceJobsAll(jobsNow.List);
        var race = WatchSystemConfig.LoadFromPreferences().RaceId;
        var helms = FileManager.LoadHelmLogAll();
        var helmTaken = 0;
        // A helm log for another race is ignored entirely, neither taken nor refused.
        if (incoming.Race == race)
        {
            // The helm log is only taken when it belongs to the race the boat is on.
            var helmNow = ChecklistMerge.AcceptFrom(helms, helm, actor, now);
            // helms is updated so the reply carries what was just stored without reading it back.
            if (helmNow.Taken > 0) { FileManager.StoreHelmLogAll(helmNow.List); helms = helmNow.List; }
            helmTaken = helmNow.Taken;
        }
        if (snagsNow.Taken + jobsNow.Taken + helmTaken > 0) RaiseChanged();

        // The boat's current copies go back with the answer.
        return LanSealServer.Reply.Ok(JsonSerializer.SerializeToUtf8Bytes(new Wire
        {
            Race = race,
            Snags = FileManager.LoadSnagsAll(),
            Jobs = FileManager.LoadRaceJobsAll(),
            Helm = helms,
        }), 4096);
    }

    // ──────────────────────────────────────────────────────── the wire

    /// <summary>What goes between a crew phone and the boat, by mail or over the local network.</summary>
    internal sealed class Wire
    {
        /// <summary>
        /// The wire format version number.
        /// </summary>
        [JsonPropertyName("v")] public int V { get; set; } = 1;
        [JsonPropertyName("race")] public Guid Race { get; set; }   // the race these belong to.
        [JsonPropertyName("snags")] public List<SnagItem> Snags { get; set; } = new();
        [JsonPropertyName("jobs")] public List<RaceJob> Jobs { get; set; } = new();
        [JsonPropertyName("helm")] public List<HelmStint> Helm { get; set; } = new();
    }
}
