using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SyneVan;

/// <summary>
/// Keeps the boat on the online service so a crew phone gets it without being on the WiFi.
///
/// The copy is sealed with a key that comes out of the boat's secret, and kept at an address that also
/// comes out of that secret. A phone that holds the secret and runs the boat puts the copy up; a joining
/// phone reads it with the address and key from its invite.
///
/// A boat deleted here has its online copy taken down; if that can't happen at once, it is remembered
/// and tried again whenever the app is open with internet.
/// </summary>
internal static class CloudSync
{
    /// <summary>Shown when the invite this phone joined with carries no online address.</summary>
    internal const string NoOnlineAddressMessage =
        "This invite doesn't carry an online address, so this phone can only get the boat over the WiFi. " +
        "Ask whoever runs the boat for a fresh invite.";

    private const string OfflineMessage = "The online service couldn't be reached.";

    /// <summary>Raised whenever the online state of a boat may have changed.</summary>
    internal static event Action? Changed;

    /// <summary>
    /// Only one publish or delete of the online copy runs at a time on this phone.
    /// </summary>
    private static readonly SemaphoreSlim PublishGate = new(1, 1);
    private static readonly object RunLock = new();
    private static CancellationTokenSource? _running;
    private static Guid _runningBoat;
    private static int _deletesRunning;
    private static volatile bool _publishing;
    private const string PendingKey = "CloudDeletePending";
    private static readonly TimeSpan MinGap = TimeSpan.FromMinutes(5);

    /// <summary>How long after the app comes forward before going to the cloud again.</summary>
    internal static readonly TimeSpan AppearGap = TimeSpan.FromSeconds(60);

    /// <summary>How often the timer tries; <see cref="PublishGate"/> and the gaps keep the work down.</summary>
    internal static readonly TimeSpan TickGap = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan WaitForGate = TimeSpan.FromSeconds(30);

    /// <summary>Serialises reading and writing the pending list; the list is small and rarely touched.</summary>
    private static readonly object PendingLock = new();
    private static DateTime _lastRetryUtc = DateTime.MinValue;

    /// <summary>
    /// Every key here is per boat, so a phone that is in a second boat keeps each one apart.
    /// </summary>
    private static string Key(string name, Guid boat) => $"Cloud{name}::{boat}";

    /// <summary>Whether this phone keeps up the online copy of this boat: it holds the boat's own secret.</summary>
    internal static bool KeepsOnline(Guid boatId) =>
        boatId != Guid.Empty && BoatInvite.HoldsSecret(boatId);

    /// <summary>
    /// Whether this phone keeps this boat up on the online service: it holds the boat's secret, the boat
    /// is the one this phone is holding, and this phone may run it online.
    /// </summary>
    internal static bool RunsBoatOnline(Guid boatId) =>
        KeepsOnline(boatId) && AppSettings.BoatId == boatId && Capabilities.CanRunBoatOnline;

    /// <summary>
    /// The boat's address on the online service and the key its crew copy is sealed with, both derived
    /// from the boat's secret.
    /// </summary>
    internal static bool TryIdentityFor(Guid boatId, out string cloudId, out string crewKeyText)
    {
        cloudId = "";
        crewKeyText = "";
        if (!KeepsOnline(boatId)) return false;
        string secret = BoatInvite.HeldSecretFor(boatId);
        byte[] secretBytes = Encoding.UTF8.GetBytes(secret);
        var key = CloudCopy.DeriveCrewKey(secretBytes, boatId);
        try
        {
            cloudId = CloudCopy.CloudIdText(CloudCopy.DeriveCloudId(secretBytes, boatId));
            crewKeyText = LanSeal.KeyToText(key);
            return true;
        }
        finally
        {
            // Only the key and the secret bytes are wiped; the cloud id and the key's text form
            // are returned to the caller.
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(secretBytes);
        }
    }

    /// <summary>
    /// Where the boat's sealed crew copy is kept and the key to read it: from the boat's secret when this
    /// phone holds it, otherwise from the join details of its invite.
    /// </summary>
    internal static bool TryCrewAddress(Guid boatId, out string cloudId, out byte[] crewKey)
    {
        cloudId = "";
        crewKey = Array.Empty<byte>();
        if (boatId == Guid.Empty) return false;
        if (KeepsOnline(boatId))
        {
            string secret = BoatInvite.HeldSecretFor(boatId);
            if (secret.Length > 0)
            {
                byte[] secretBytes = Encoding.UTF8.GetBytes(secret);
                try
                {
                    cloudId = CloudCopy.CloudIdText(CloudCopy.DeriveCloudId(secretBytes, boatId));
                    crewKey = CloudCopy.DeriveCrewKey(secretBytes, boatId);
                    return true;
                }
                finally { CryptographicOperations.ZeroMemory(secretBytes); }
            }
        }
        // Used when this phone holds no secret, or holds an empty one: the address and key come
        // from the invite it joined with.
        if (CloudCopy.TryParseCloudId(Preferences.Get(Key("JoinId", boatId), ""), out string id)
            && LanSeal.TryParseKey(Preferences.Get(Key("JoinKey", boatId), ""), out byte[] key))
        {
            cloudId = id;
            crewKey = key;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Whether this phone is allowed to take down the online copy of this boat: it holds the boat's
    /// secret, and its own crew id is down as the owner in its crew list.
    /// </summary>
    internal static bool MayTakeDown(Guid boat)
    {
        if (!KeepsOnline(boat)) return false;
        try
        {
            string owner;
            Guid? mine;
            if (boat == AppSettings.BoatId)
            {
                owner = BoatStore.Current.OwnerCrewId;
                mine = AppSettings.MyCrewId;
            }
            else
            {
                if (!BoatStore.TryListBoats(out var boats)) return false;
                owner = boats.FirstOrDefault(r => r.BoatId == boat).Settings?.OwnerCrewId ?? "";
                mine = BoatSwitcher.CrewIdFor(boat);
            }
            // A crew list whose owner is missing or not a Guid lets any phone with the secret take
            // the copy down.
            if (!Guid.TryParse(owner, out Guid o)) return true;
            return mine == o;
        }
        catch (Exception e)
        {
            CrashLog.Record("Online copy (who may delete it)", e);
            return false;
        }
    }

    /// <summary>
    /// Takes the boat down online before its phone-only copy is deleted. The first attempt is made at once;
    /// if it cannot happen then, the boat is remembered and deleting it is retried later.
    /// </summary>
    internal static async Task<Outcome> DeleteOnlineCopyAsync(Guid boat)
    {
        // Counted for the whole call, so Problem does not report a pending delete while this one
        // is still trying.
        Interlocked.Increment(ref _deletesRunning);
        try
        {
            if (boat == Guid.Empty) return new Outcome(true, "Nothing was online.");
            // Recorded first, so a retry still happens if this attempt doesn't finish.
            AddPendingDelete(boat);
            // Cancels a publish of this same boat already under way, so it gives up the gate
            // sooner and cannot put the copy back up after the delete.
            lock (RunLock)
                if (_runningBoat == boat) _running?.Cancel();
            Changed?.Invoke();
            // Waits at most 30 seconds for a publish to finish; on a timeout the boat stays on the
            // pending list, so a later retry takes the copy down.
            if (!await PublishGate.WaitAsync(WaitForGate))
                return new Outcome(false,
                    "The online copy was still being updated from this phone, so deleting it will be " +
                    "tried again shortly, the next time SyneVan is open with internet.");
            try
            {
                // The published marks are cleared inside the gate, so a publish cannot write them
                // back between the clearing and the delete.
                ClearPublished(boat);
                // Forgetting the registration means a later publish of the same boat registers it
                // again before putting a copy up.
                Preferences.Remove(Key("Registered", boat));
                return await DeleteOnlineAsync(boat);
            }
            finally { PublishGate.Release(); }
        }
        catch (Exception e)
        {
            return new Outcome(false,
                "The online copy couldn't be deleted just now (" +
                (NetFailure.Unreachable(e) ? "no connection to the online service" : e.GetType().Name) +
                "). SyneVan will try again the next time it is open with internet.");
        }
        finally
        {
            Interlocked.Decrement(ref _deletesRunning);
            Changed?.Invoke();
        }
    }

    private static async Task<Outcome> DeleteOnlineAsync(Guid boat)
    {
        string secret = BoatInvite.HeldSecretFor(boat);
        // Without the secret no address or token can be derived, so the boat is taken off the
        // pending list rather than retried for ever.
        if (secret.Length == 0)
        {
            RemovePendingDelete(boat);
            return new Outcome(true,
                "This phone doesn't hold the boat's key, so it hadn't put anything online.");
        }
        byte[] secretBytes = Encoding.UTF8.GetBytes(secret);
        try
        {
            string id = CloudCopy.CloudIdText(CloudCopy.DeriveCloudId(secretBytes, boat));
            string token = CloudCopy.PublishTokenText(CloudCopy.DerivePublishToken(secretBytes, boat));
            var reply = await CloudClient.DeleteBoatAsync(id, token);
            // NotFound counts as done: the copy is already gone, so there is nothing left to
            // retry.
            if (reply.Status is HttpStatusCode.NoContent or HttpStatusCode.NotFound)
            {
                RemovePendingDelete(boat);
                return new Outcome(true, "The online copy has been deleted.");
            }
            if (reply.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                // The service won't accept this phone's token for the copy, so retrying is no use.
                RemovePendingDelete(boat);
                return new Outcome(false,
                    "The online service doesn't recognise this phone's key for that copy, " +
                    "so it can't be deleted from here.");
            }
            // Any other status keeps the boat pending, so RetryPendingDeletesAsync tries it again
            // later.
            return new Outcome(false,
                "The online service wouldn't delete the copy just now (" +
                CloudClient.Explain(reply) + "). SyneVan will try again the next time it is open with internet.");
        }
        catch (Exception e)
        {
            return new Outcome(false,
                "The online copy couldn't be deleted just now (" +
                (NetFailure.Unreachable(e) ? "no connection to the online service" : e.GetType().Name) +
                "). SyneVan will try again the next time it is open with internet.");
        }
        finally { CryptographicOperations.ZeroMemory(secretBytes); }
    }

    private static List<Guid> PendingDeletes()
    {
        // The lock is re-entrant, so AddPendingDelete and RemovePendingDelete can call this while
        // they already hold it.
        lock (PendingLock)
        {
            var list = new List<Guid>();
            // Entries that are blank, not a Guid, Guid.Empty or repeated are dropped, so a damaged
            // setting reads as a shorter list rather than failing.
            foreach (string w in (Preferences.Get(PendingKey, "") ?? "").Split(',',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (Guid.TryParse(w, out Guid g) && g != Guid.Empty && !list.Contains(g)) list.Add(g);
            return list;
        }
    }

    private static void SavePending(List<Guid> list)
    {
        // An empty list removes the setting instead of storing an empty string.
        if (list.Count == 0) { Preferences.Remove(PendingKey); return; }
        Preferences.Set(PendingKey, string.Join(',', list.Select(g => g.ToString("D"))));
    }

    private static void AddPendingDelete(Guid boat)
    {
        lock (PendingLock)
        {
            var list = PendingDeletes();
            if (list.Contains(boat)) return;
            list.Add(boat);
            SavePending(list);
        }
    }

    private static void RemovePendingDelete(Guid boat)
    {
        lock (PendingLock)
        {
            var list = PendingDeletes();
            if (!list.Remove(boat)) return;
            SavePending(list);
        }
    }

    /// <summary>Whether a boat has been deleted here but its online copy is still waiting to be removed.</summary>
    internal static bool HasPendingDelete(Guid boat) => boat != Guid.Empty && PendingDeletes().Contains(boat);

    /// <summary>Boats this phone has deleted whose online copy is still there.</summary>
    internal static int PendingDeleteCount => PendingDeletes().Count;

    /// <summary>
    /// Removes the online copy of every boat this phone has deleted but could not take down then.
    /// Returns how many are still waiting.
    /// </summary>
    internal static async Task<int> RetryPendingDeletesAsync(bool force = false)
    {
        try
        {
            foreach (Guid boat in PendingDeletes())
                if (await PublishGate.WaitAsync(force ? WaitForGate : TimeSpan.Zero))
                {
                    try { await DeleteOnlineAsync(boat); }
                    finally { PublishGate.Release(); }
                }
        }
        catch (Exception e)
        {
            // Being offline is expected here and is not logged; the boats that fail stay on the
            // list.
            if (!NetFailure.Unreachable(e)) CrashLog.Record("Online copy (retrying deletes)", e);
        }
        Changed?.Invoke();
        return PendingDeletes().Count;
    }

    private static async Task RetryPendingIfDueAsync()
    {
        if (PendingDeletes().Count == 0) return;
        // A first run, when no retry time is recorded yet, always goes ahead; after that, retries
        // are at least five minutes apart.
        if (Within(_lastRetryUtc == DateTime.MinValue ? null : _lastRetryUtc, MinGap)) return;
        _lastRetryUtc = DateTime.UtcNow;
        await RetryPendingDeletesAsync();
    }

    /// <summary>
    /// Called when the app comes forward and on the timer; <see cref="Within"/> stops it from doing the
    /// work again too soon.
    /// </summary>
    internal static Task SyncIfDueAsync() => SyncIfDueAsync(AppearGap);

    internal static async Task SyncIfDueAsync(TimeSpan gap)
    {
        try
        {
            if (AccountRecovery.Busy) return;
            await RetryPendingIfDueAsync();
            if (AppSettings.BoatId is not Guid boat) return;
            // The attempt time is per boat, so switching to another boat is not held back by this
            // one's gap.
            if (Within(LastAttempt(boat), gap)) return;
            // The cloud is tried when this phone publishes, joins through the service, or waits on
            // a keybox join; WiFi is the fallback.
            bool canJoin = RunsBoatOnline(boat) || CanJoinOnline(boat) || CloudKeybox.Wanted(boat);
            bool wifi = !string.IsNullOrWhiteSpace(AppSettings.BoatServerUrl);
            if (!canJoin && !wifi) return;
            // Marked before attempting, so a phone with the service down does not try again each time
            // it comes to the front.
            Preferences.Set(Key("Attempt", boat), DateTime.UtcNow.ToString("o"));
            // A cloud sync that works makes the WiFi sync and the club entry start unnecessary
            // this time.
            if (canJoin && (await SyncAsync()).Ok) return;
            if (wifi)
            {
                // Only once the home page is on screen.
                await BoatSyncService.TryAutomaticAsync(CloudAdmin.HomeIsShowingAsync);
            }
            ClubEntrySync.StartSoon();
        }
        catch (Exception e) { CrashLog.Record("Online copy (due)", e); }
    }

    /// <summary>
    /// Pushes a change the user has just made to the boat, shortly afterwards. A burst of edits waits
    /// until they settle, so the copy is not put up once per tap.
    /// </summary>
    internal static void NoteLocalChange()
    {
        try
        {
            // Set before the flush is scheduled, so a flush that is already running and clears the
            // flag still leaves this change marked.
            Volatile.Write(ref _dirty, 1);
            ScheduleFlush(ChangeSettle);
        }
        catch (Exception e) { CrashLog.Record("Online copy (noting a change)", e); }
    }

    /// <summary>
    /// Put any held-up change up now, when this phone stops looking at this boat.
    /// </summary>
    internal static void NoteViewLeft()
    {
        try
        {
            // Nothing to put up when nothing changed.
            if (Volatile.Read(ref _dirty) == 0) return;
            // The pending delayed flush is cancelled, so the change does not go up twice.
            Interlocked.Exchange(ref _changePending, null)?.Cancel();
            _ = Task.Run(FlushChangesAsync);
        }
        catch (Exception e) { CrashLog.Record("Online copy (view left)", e); }
    }

    /// <summary>
    /// Whether changes are waiting to go up. The copy is built at the time the flush runs, not when the
    /// change was made.
    /// </summary>
    private static int _dirty;
    private static CancellationTokenSource? _changePending;
    internal static readonly TimeSpan ChangeSettle = TimeSpan.FromSeconds(8);

    /// <summary>How soon a change is tried again after a recent attempt.</summary>
    internal static readonly TimeSpan ChangeGap = TimeSpan.FromSeconds(20);

    /// <summary>Schedules a flush after the delay, replacing any flush scheduled earlier.</summary>
    private static void ScheduleFlush(TimeSpan delay)
    {
        var cts = new CancellationTokenSource();
        // Swapping in the new source cancels the earlier wait; only the last of a burst of edits
        // flushes, eight seconds after it.
        Interlocked.Exchange(ref _changePending, cts)?.Cancel();
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delay, cts.Token);
                await FlushChangesAsync();
            }
            catch (OperationCanceledException) { /* a later change moved the flush on. */ }
            catch (Exception e) { CrashLog.Record("Online copy (after a change)", e); }
        });
    }

    /// <summary>
    /// Puts waiting changes up now, or schedules them again when the last attempt was too recent.
    /// </summary>
    private static async Task FlushChangesAsync()
    {
        // Checked as the change is cleared: a second one made while this runs is put up the next time.
        if (Interlocked.Exchange(ref _dirty, 0) == 0) return;
        // Within twenty seconds of the last attempt the flag is set again and the flush waits
        // another twenty seconds, so edits are never lost, only delayed.
        if (AppSettings.BoatId is Guid boat && Within(LastAttempt(boat), ChangeGap))
        {
            Interlocked.Exchange(ref _dirty, 1);
            ScheduleFlush(ChangeGap);
            return;
        }
        // Uses the twenty-second gap rather than AppearGap, so a change goes up sooner than a
        // return to the front would.
        await SyncIfDueAsync(ChangeGap);
    }

    private static DateTime? LastAttempt(Guid boat) => ReadTime(Key("Attempt", boat));

    private static bool Within(DateTime? then, TimeSpan span) =>
        then is { } t && DateTime.UtcNow - t is { } gap && gap >= TimeSpan.Zero && gap < span;

    /// <summary>
    /// Fetches and restores the boat when this phone is joining it, collects any waiting join, and puts
    /// this phone's own copy up when it runs the boat.
    /// </summary>
    internal static async Task<Outcome> SyncAsync(bool force = false, bool wait = false)
    {
        try
        {
            if (AppSettings.BoatId is not Guid boat) return new(false, "This phone isn't holding a boat yet.");
            Outcome? pulled = null;
            if (CanJoinOnline(boat))
            {
                pulled = await PullAsync(force);
                // A failed fetch stops here, so a joining phone never publishes or mails against a
                // boat it could not read.
                if (!pulled.Ok) return pulled;
            }
            if (CloudKeybox.Wanted(boat))
            {
                var picked = await CloudKeybox.CollectAsync();
                // A failed collection only ends the sync for a phone that does not publish; the
                // pulled message and the collection message are joined, and the result counts as
                // Ok.
                if (!picked.Ok && !RunsBoatOnline(boat))
                    return pulled is not null ? new Outcome(true, pulled.Message + " " + picked.Message) : picked;
            }
            var outcome = RunsBoatOnline(boat)
                ? await PublishAsync(force, wait)
                : pulled ?? new Outcome(false, NoOnlineAddressMessage);
            if (CloudMail.CanSend)
                await CloudMail.SendAsync(force);
            if (!RunsBoatOnline(boat))
                await CloudCvs.FetchAsync(force);
            ClubEntrySync.StartSoon(force);
            return outcome;
        }
        catch (Exception e) { CrashLog.Record("Online copy (sync)", e); return new(false, e.GetType().Name + ": " + e.Message); }
    }

    // --- Publishing: the boat's phones keep a sealed copy online in step with this one ----------

    /// <summary>
    /// Puts the copy up in the background, for a change the boat has just taken.
    /// </summary>
    internal static void PublishSoon()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                if (AppSettings.BoatId is not Guid boat || !RunsBoatOnline(boat)) return;
                // The attempt time is stamped first, so SyncIfDueAsync does not start a second
                // publish right after this one.
                Preferences.Set(Key("Attempt", boat), DateTime.UtcNow.ToString("o"));
                await PublishAsync();
            }
            catch (Exception e) { CrashLog.Record("Online copy (soon)", e); }
        });
    }

    internal static Task<Outcome> PublishAsync(bool force = false, bool wait = false) =>
        Task.Run(() => PublishCoreAsync(force, wait));

    private static async Task<Outcome> PublishCoreAsync(bool force, bool wait)
    {
        if (AppSettings.BoatId is not Guid boat)
            return new Outcome(false, "This phone isn't holding a boat yet.");
        if (!KeepsOnline(boat))
            return new Outcome(false, "This phone doesn't hold the boat's key, so it doesn't keep the online copy.");
        if (!RunsBoatOnline(boat))
            return new Outcome(false,
                "The boat's crew list doesn't have this phone down as the owner or an admin, so it " +
                "doesn't keep the online copy.");
        // With wait off, a publish that is already running turns this call into a success, since
        // that publish builds the copy from the current state.
        if (!await PublishGate.WaitAsync(wait ? WaitForGate : TimeSpan.Zero))
            return new Outcome(true, "An update is already on its way.");
        using var cts = new CancellationTokenSource();
        byte[]? secretBytes = null;
        try
        {
            // Recorded under RunLock so DeleteOnlineCopyAsync can cancel just this run when it
            // deletes this boat.
            lock (RunLock) { _running = cts; _runningBoat = boat; }
            _publishing = true;
            Changed?.Invoke();
            string secret = BoatInvite.HeldSecretFor(boat);
            if (secret.Length == 0)
                return Fail(boat, "This phone hasn't got the boat's key, so it can't keep the copy up to date. " +
                    "Sync it with the owner's phone first.");
            secretBytes = Encoding.UTF8.GetBytes(secret);
            return await PublishCrewCopyAsync(boat, secretBytes, force, cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            return new Outcome(false, "The boat was deleted from this phone, so the copy wasn't updated.");
        }
        catch (Exception e)
        {
            if (!NetFailure.Unreachable(e)) CrashLog.Record("Online copy (publish)", e);
            return Fail(boat, NetFailure.Unreachable(e) ? OfflineMessage : e.GetType().Name + ": " + e.Message);
        }
        finally
        {
            // Cleared only if this run's source is still the recorded one, so another run's record
            // is not wiped.
            lock (RunLock) if (ReferenceEquals(_running, cts)) { _running = null; _runningBoat = Guid.Empty; }
            if (secretBytes is not null) CryptographicOperations.ZeroMemory(secretBytes);
            _publishing = false;
            PublishGate.Release();
            Changed?.Invoke();
        }
    }

    private static async Task<Outcome> PublishCrewCopyAsync(Guid boat, byte[] secret, bool force, CancellationToken ct)
    {
        byte[] crewKey = CloudCopy.DeriveCrewKey(secret, boat);
        try
        {
            string id = CloudCopy.CloudIdText(CloudCopy.DeriveCloudId(secret, boat));
            string token = CloudCopy.PublishTokenText(CloudCopy.DerivePublishToken(secret, boat));
            // Registration is remembered per boat, so the service is asked to register it only
            // once until a delete clears the mark.
            if (Preferences.Get(Key("Registered", boat), "") != "1")
            {
                var registered = await RegisterAsync(id, token, ct);
                if (!registered.Ok) return Fail(boat, registered.Message);
                Preferences.Set(Key("Registered", boat), "1");
            }
            {
                // Mail and CVs are collected before the copy goes up, so the copy includes them.
                try
                {
                    if (await CloudMail.CollectAsync(boat, secret, id, token, ct) > 0)
                        Changed?.Invoke();
                }
                catch (Exception e) when (e is not OperationCanceledException && !NetFailure.Unreachable(e))
                { CrashLog.Record("Online mail (collecting)", e); }

                try { await CloudCvs.GatherAsync(boat, id, token, crewKey, ct); }
                catch (Exception e) when (e is not OperationCanceledException && !NetFailure.Unreachable(e))
                { CrashLog.Record("Crew CVs (gathering)", e); }
            }

            var admin = await CloudAdmin.SyncAsync(boat, secret, id, token, force, ct);
            // With other admins, the admin merge can decide this phone's copy is not the one to
            // publish; a null admin result still publishes.
            if (admin is not null && !admin.MayPublishCrewCopy && Capabilities.HasOtherAdmins)
            {
                // This phone's copy is not the one to put up; only a waiting join goes up.
                if (CloudKeybox.HasPending(boat))
                    await PublishKeyboxAsync(boat, secret, id, token, ct);
                return admin.Outcome.Ok ? admin.Outcome : Fail(boat, admin.Outcome.Message);
            }

            string json = BoatStateExport.BuildCrewCopyJson("");
            string fingerprint = Fingerprint(json);
            // Without a PublishedAt time, a matching hash does not count, so after ClearPublished
            // the copy always goes up again.
            bool already = PublishedAt(boat) is not null
                && Preferences.Get(Key("Hash", boat), "") == fingerprint;
            if (!force && already)
            {
                // The copy online is already this one.
                if (!BoatMergeService.HasAnchor(boat)) KeepLastPublished(boat);
                if (CloudKeybox.HasPending(boat))
                    await PublishKeyboxAsync(boat, secret, id, token, ct);
                Preferences.Remove(Key("Error", boat));
                NoteOnlineOk(boat);
                return new Outcome(true, "The online copy is up to date.");
            }
            string sealed_ = CloudCopy.Seal(crewKey, boat, json, DateTime.UtcNow);
            // The limit is 1048576 characters of sealed text; the message rounds down, so a
            // 1,200,000-character copy reads as 1171 KB.
            if (sealed_.Length > 1048576)
                return Fail(boat,
                    "This boat's copy is too big to keep online " +
                    $"({sealed_.Length / 1024} KB; the limit is 1024 KB). " +
                    "Syncing over the WiFi still works.");
            var reply = await CloudClient.PutCrewCopyAsync(id, token, sealed_, ct);
            // Registering again and retrying once covers a service that has forgotten the boat; a
            // second failure is reported and not retried.
            if (reply.NotFound)
            {
                // The service no longer knows this boat; registering again lets the copy go up.
                var registered = await RegisterAsync(id, token, ct);
                if (!registered.Ok) return Fail(boat, registered.Message);
                Preferences.Set(Key("Registered", boat), "1");
                reply = await CloudClient.PutCrewCopyAsync(id, token, sealed_, ct);
            }
            if (!reply.Ok) return Fail(boat, CloudClient.Explain(reply));
            // The time and hash are written only after the service accepts the copy, so a failed
            // put is sent again next time even if nothing changed.
            Preferences.Set(Key("PublishedAt", boat), DateTime.UtcNow.ToString("o"));
            Preferences.Set(Key("Hash", boat), fingerprint);
            Preferences.Remove(Key("Error", boat));
            NoteOnlineOk(boat);
            KeepLastPublished(boat);
            Changed?.Invoke();
            if (CloudKeybox.HasPending(boat))
                await PublishKeyboxAsync(boat, secret, id, token, ct);
            return new Outcome(true, "The online copy is up to date.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(crewKey);
        }
    }

    // --- The boat's first copy, to be the one its owners' copy is merged into -----------------

    /// <summary>
    /// Keeps the copy this phone has just put up as the base for later merges, when one doesn't already
    /// exist. One that does is left as it is.
    /// </summary>
    private static void KeepLastPublished(Guid boat)
    {
        try
        {
            // An existing base is never replaced, so later merges keep the first base this phone
            // recorded.
            if (BoatMergeService.HasBase(boat, "c10d"))
                return;
            BoatMergeService.SaveAnchor(boat, BoatStateExport.BuildMergeDocument());
        }
        catch (Exception e) { CrashLog.Record("Online copy (keeping the last published copy)", e); }
    }

    /// <summary>Puts waiting joins up under the boat's own identity.</summary>
    private static async Task PublishKeyboxAsync(Guid boat, byte[] secret, string id, string token,
        CancellationToken ct)
    {
        if (Preferences.Get(Key("Registered", boat), "") != "1")
        {
            if (!(await RegisterAsync(id, token, ct)).Ok) return;
            Preferences.Set(Key("Registered", boat), "1");
        }
        await CloudKeybox.PublishPendingAsync(boat, Encoding.UTF8.GetString(secret), id, token, ct);
    }

    private static async Task<Outcome> RegisterAsync(string id, string token, CancellationToken ct)
    {
        // The service is sent the token's hash along with the token.
        var reply = await CloudClient.RegisterAsync(id, CloudCopy.PublishTokenHash(token), token, ct);
        return reply.Ok ? new Outcome(true, "") : new Outcome(false, CloudClient.Explain(reply));
    }

    /// <summary>Remembers the join details from an invite, so a joiner checks the same copy.</summary>
    internal static void NoteInvite(BoatInvite invite)
    {
        try
        {
            if (invite.BoatId == Guid.Empty) return;
            if (string.IsNullOrEmpty(invite.CloudId) || string.IsNullOrEmpty(invite.CloudKey)) return;
            Preferences.Set(Key("JoinId", invite.BoatId), invite.CloudId);
            Preferences.Set(Key("JoinKey", invite.BoatId), invite.CloudKey);
            // A different key means the copy underneath may be different too.
            Preferences.Remove(Key("CrewEtag", invite.BoatId));
        }
        catch (Exception e) { CrashLog.Record("Online copy (note invite)", e); }
    }

    /// <summary>A boat's address as it came with its invite.</summary>
    internal static bool TryJoinId(Guid boatId, out string cloudId) =>
        CloudCopy.TryParseCloudId(Preferences.Get(Key("JoinId", boatId), ""), out cloudId);

    internal static void NotifyChanged() => Changed?.Invoke();

    /// <summary>Whether this phone holds the invite details for a boat, to ask the online service for it.</summary>
    internal static bool HasJoinInfo(Guid boatId) =>
        boatId != Guid.Empty
        && CloudCopy.TryParseCloudId(Preferences.Get(Key("JoinId", boatId), ""), out _)
        && LanSeal.TryParseKey(Preferences.Get(Key("JoinKey", boatId), ""), out byte[] k) && Zero(k);

    private static bool Zero(byte[] key) { CryptographicOperations.ZeroMemory(key); return true; }

    /// <summary>
    /// Whether this phone should read the boat from its online copy: it holds the join details, doesn't
    /// sync as an admin, and either can't make keys for the boat or lets the boat's roster decide authority.
    /// </summary>
    internal static bool CanJoinOnline(Guid boatId) =>
        HasJoinInfo(boatId) && !Capabilities.SyncsAsAdmin
        && (!CanMakeKeysFor(boatId) || Capabilities.BoatRosterDecidesAuthority);

    private static bool CanMakeKeysFor(Guid boatId) => BoatInvite.CanMakeKeysFor(boatId);

    /// <summary>
    /// Lets go of everything this phone has for keeping a boat online. Only keys for the one boat.
    /// </summary>
    internal static void Forget(Guid boatId)
    {
        // The list has to cover every per-boat key written under this prefix, including those of
        // the mail, CV and admin parts; a key left out survives removing the boat.
        foreach (var name in new[] { "Registered", "PublishedAt", "Hash", "Error", "Attempt",
            "JoinId", "JoinKey", "AppliedAt", "CrewEtag", "PulledAt", "PullError",
            "Offers", "Withdrawn", "MailHash", "MailSentAt", "MailSeen", "MailSuggest", "MailRemove", "MailSuggestMark",
            "AdminRev", "AdminHash", "CvsEtag", "CvsOnlineFp", "CvEverSent", "CvOwnFp", "CvOwnAt", "MailTiming", "OkAt" })
            Preferences.Remove(Key(name, boatId));
    }

    /// <summary>
    /// Brings the boat's copy online into this phone: the crew list, the races, the schedule and
    /// everything the join would have carried. A copy older than the one already applied is left alone.
    /// Putting changes up is separate, in <see cref="PublishAsync"/>.
    /// </summary>
    internal static async Task<Outcome> PullAsync(bool force = false, bool restoring = false)
    {
        byte[] crewKey = Array.Empty<byte>();
        try
        {
            if (AppSettings.BoatId is not Guid boat) return new(false, "This phone hasn't joined a boat yet.");
            if (!CloudCopy.TryParseCloudId(Preferences.Get(Key("JoinId", boat), ""), out string? id)
                || !LanSeal.TryParseKey(Preferences.Get(Key("JoinKey", boat), ""), out crewKey))
                return new Outcome(false, NoOnlineAddressMessage);
            if (!restoring && !CanJoinOnline(boat))
                return new Outcome(false,
                    "This phone already runs this boat, so it keeps in step with the other owner and " +
                    "admin phones, where their changes are merged. The online copy for crew is only for " +
                    "phones that are joining the boat.");
            // Without force, a fetch that is already running makes this call return Ok straight
            // away instead of queuing behind it.
            if (!await PullGate.WaitAsync(force ? WaitForGate : TimeSpan.Zero))
                return new Outcome(true, "A sync is already on its way.");
            try
            {
                // Force drops the ETag, so the service sends the whole copy even when it is
                // unchanged.
                string etag = force ? "" : Preferences.Get(Key("CrewEtag", boat), "");
                var reply = await CloudClient.GetCrewCopyAsync(id, etag.Length > 0 ? etag : null);
                if (reply.NotModified)
                {
                    AppSettings.LastSyncedAt = DateTime.Now;
                    Preferences.Set(Key("PulledAt", boat), DateTime.UtcNow.ToString("o"));
                    Preferences.Remove(Key("PullError", boat));
                    NoteOnlineOk(boat);
                    Changed?.Invoke();
                    return new Outcome(true, "The boat on this phone is already the newest online copy.");
                }
                if (reply.NotFound)
                    return FailPull(boat,
                        "There is no online copy of this boat yet. It goes up the next time the owner's " +
                        "or an admin's phone is opened with internet. You can also get the boat over the WiFi.");
                if (!reply.Ok) return FailPull(boat, CloudClient.Explain(reply));
                if (!CloudCopy.TryOpen(crewKey, boat, reply.Body, out var opened, out string openError)
                    || opened == null)
                    return FailPull(boat, openError);
                // A copy that is no newer than the one already restored is left alone.
                if (Preferences.Get(Key("AppliedAt", boat), "") is string have && have.Length > 0
                    && DateTime.TryParse(have, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime haveAt)
                    && haveAt.ToUniversalTime() <= DateTime.UtcNow.AddDays(1)
                    && opened.PublishedAt < haveAt)
                {
                    // The ETag is still stored, so the same older copy is not downloaded again.
                    Preferences.Set(Key("CrewEtag", boat), reply.ETag);
                    return new Outcome(true,
                        "The online copy is older than the one this phone already has, so it was left alone.");
                }
                BoatStateDto? state;
                try { state = JsonSerializer.Deserialize<BoatStateDto>(opened.StateJson, StateReadOptions); }
                catch (JsonException e)
                {
                    CrashLog.Record("Online copy (reading the copy)", e);
                    return FailPull(boat,
                        "The online copy opened but wasn't a boat this version of SyneVan can read. " +
                        "Update SyneVan and try again.");
                }
                if (state == null) return FailPull(boat, "The online copy was empty.");
                string? error;
                // Applied under the boat server's write lock, so it does not overlap a write made
                // over the WiFi.
                lock (BoatServer.WriteGate)
                    error = BoatStateExport.Apply(state, false, true);
                if (error != null) return FailPull(boat, error);
                NoteClaimConfirmed();
                // The applied time is the copy's published time, not this phone's clock, so it
                // compares like with like next time.
                Preferences.Set(Key("AppliedAt", boat), opened.PublishedAt.ToString("o"));
                Preferences.Set(Key("CrewEtag", boat), reply.ETag);
                Preferences.Set(Key("PulledAt", boat), DateTime.UtcNow.ToString("o"));
                Preferences.Remove(Key("PullError", boat));
                NoteOnlineOk(boat);
                WatchNotifications.RearmFromDiskAsync();
                Changed?.Invoke();
                var when = opened.PublishedAt.ToLocalTime();
                return new Outcome(true,
                    $"The crew list, schedule and races are on this phone, as they were last put online " +
                    $"({when:ddd d MMM, HH:mm}).");
            }
            finally { PullGate.Release(); }
        }
        catch (Exception e)
        {
            if (NetFailure.Unreachable(e))
            {
                // The short "no internet" text is what SyncNeedsAttention and Problem leave out,
                // so being offline is not shown as a fault.
                if (AppSettings.BoatId is Guid gone) SetPullError(gone, "no internet");
                return new Outcome(false,
                    "Couldn't reach the online service. Check this phone has internet, " +
                    "or sync over the WiFi instead.");
            }
            CrashLog.Record("Online copy (fetch)", e);
            return new Outcome(false, e.GetType().Name + ": " + e.Message);
        }
        finally { CryptographicOperations.ZeroMemory(crewKey); }
    }

    /// <summary>
    /// Records that the crew list just applied lists this phone's own crew id against this person, so
    /// this phone's claim counts as verified.
    /// </summary>
    private static void NoteClaimConfirmed()
    {
        try
        {
            if (AppSettings.MyCrewId is not Guid me) return;
            var entry = FileManager.LoadAllKnownCrew().FirstOrDefault(c => c.Id == me);
            // Only a crew entry tied to this phone's own person verifies the claim.
            if (entry?.PersonId is not Guid person || person != AppSettings.PersonId) return;
            AppSettings.MyClaimVerifiedAt = DateTime.Now;
            AppSettings.MyClaimRejectedReason = null;
        }
        catch (Exception e) { CrashLog.Record("Online copy (claim)", e); }
    }

    /// <summary>Keep what held before; record why the latest pull did not go through.</summary>
    private static Outcome FailPull(Guid boat, string message)
    {
        SetPullError(boat, message);
        return new Outcome(false, message);
    }

    private static void SetPullError(Guid boat, string message)
    {
        try { Preferences.Set(Key("PullError", boat), message); } catch { }
        Changed?.Invoke();
    }

    /// <summary>Whether one boat's copy was refused by the online service, for Home to warn about.</summary>
    internal static bool SyncNeedsAttention(Guid boatId)
    {
        if (boatId == Guid.Empty) return false;
        try
        {
            // While a publish is running, an old error is not shown; being offline is not counted
            // as a refusal.
            if (RunsBoatOnline(boatId) && !_publishing
                && Preferences.Get(Key("Error", boatId), "") is { Length: > 0 } refused
                && refused != OfflineMessage)
                return true;
            if (HasJoinInfo(boatId) && Preferences.Get(Key("PullError", boatId), "") is { Length: > 0 } bad
                && bad != "no internet")
                return true;
        }
        catch (Exception e) { CrashLog.Record("Online copy (status)", e); }
        return false;
    }

    /// <summary>Remember a good time, so the Home screen can say how out of date the copy is.</summary>
    private static void NoteOnlineOk(Guid boat)
    {
        try { Preferences.Set(Key("OkAt", boat), DateTime.UtcNow.ToString("o")); } catch { }
    }

    /// <summary>A short line for the Home screen about the online copy, or null if there is nothing
    /// to say: no boat, no online service at all, or everything is fine.</summary>
    internal static string? HomeStatus(Guid boatId, DateTime nowUtc)
    {
        if (boatId == Guid.Empty) return null;
        try
        {
            bool bad;
            if (RunsBoatOnline(boatId))
            {
                if (_publishing) return null;
                bad = (Preferences.Get(Key("Error", boatId), "") ?? "").Length > 0;
            }
            else if (HasJoinInfo(boatId))
                bad = (Preferences.Get(Key("PullError", boatId), "") ?? "").Length > 0;
            else return null;
            if (!bad) return null;
            // The last good time is preferred; a publish or pull time is only a fallback when no
            // good time was ever recorded.
            var when = ReadTime(Key("OkAt", boatId)) ?? PublishedAt(boatId) ?? ReadTime(Key("PulledAt", boatId));
            if (when is not { } t) return "cloud not synced yet";
            var age = nowUtc - t;
            // A time ahead of nowUtc reads as just now. For example, 90 minutes reads as "1h ago"
            // and 50 hours as "2d ago".
            if (age < TimeSpan.Zero) age = TimeSpan.Zero;
            return age.TotalSeconds < 60 ? "cloud synced just now"
                 : age.TotalMinutes < 60 ? $"cloud synced {(int)age.TotalMinutes}m ago"
                 : age.TotalHours < 48 ? $"cloud synced {(int)age.TotalHours}h ago"
                 : $"cloud synced {(int)age.TotalDays}d ago";
        }
        catch (Exception e) { CrashLog.Record("Online copy (home status)", e); return null; }
    }

    /// <summary>
    /// Why this phone's copy of the boat isn't in step online, in plain words, or null if there is
    /// nothing to say.
    /// </summary>
    internal static string? Problem(Guid boatId)
    {
        if (boatId == Guid.Empty) return null;
        try
        {
            // Shown only when no delete is running, so it does not appear during the first
            // attempt.
            if (HasPendingDelete(boatId) && Volatile.Read(ref _deletesRunning) == 0)
                return "The online copy of this boat hasn't been deleted yet. " +
                       "SyneVan will keep trying whenever it is open with internet.";
            if (RunsBoatOnline(boatId) && !_publishing)
                if (Preferences.Get(Key("Error", boatId), "") is { Length: > 0 } refused)
                    return "Your boat's online copy is behind. " + refused;
            if (HasJoinInfo(boatId)
                && Preferences.Get(Key("PullError", boatId), "") is { Length: > 0 } bad
                && bad != "no internet")
                return "This phone couldn't get the latest boat from its online copy. " + bad;
        }
        catch (Exception e) { CrashLog.Record("Online copy (status)", e); }
        return null;
    }

    private static Outcome Fail(Guid boat, string message)
    {
        try { Preferences.Set(Key("Error", boat), message); } catch { }
        Changed?.Invoke();
        return new Outcome(false, message);
    }

    /// <summary>
    /// Forgets what was published for one boat and any error or attempt time recorded for it.
    /// </summary>
    private static void ClearPublished(Guid boat)
    {
        Preferences.Remove(Key("PublishedAt", boat));
        Preferences.Remove(Key("Hash", boat));
        Preferences.Remove(Key("Error", boat));
        Preferences.Remove(Key("Attempt", boat));
    }

    private static DateTime? PublishedAt(Guid boat) => ReadTime(Key("PublishedAt", boat));

    private static DateTime? ReadTime(string key) =>
        DateTime.TryParse(Preferences.Get(key, ""), null, System.Globalization.DateTimeStyles.RoundtripKind, out var t)
            ? t.ToUniversalTime() : null;

    /// <summary>A fingerprint of everything a publish carries, to go up again only when it changes.</summary>
    internal static string Fingerprint(string stateJson) => CloudCopy.Fingerprint(stateJson);

    /// <summary>
    /// Only one fetch of the boat's copy runs at a time.
    /// </summary>
    private static readonly SemaphoreSlim PullGate = new(1, 1);
    private static readonly JsonSerializerOptions StateReadOptions = new(JsonSerializerDefaults.Web);
    internal sealed record Outcome(bool Ok, string Message);
}
